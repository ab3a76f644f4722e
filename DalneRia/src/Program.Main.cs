/*
 * Runs the agent process. It loads settings, connects to RabbitMQ, starts the agent and then
 * listens for CRM commands, while a headless Chromium page stays logged in to the seller chat.
 * OpenChat opens that page, which passes WebSocket frames on to a handler. Its request context,
 * which shares the browser context's cookies, is what SendChat uses to post texts and uploads to
 * the chat API. sendMessage wraps SendChat and reports each failure through RabbitAccountFailed,
 * and Main blocks on ExitEvent, so the process keeps serving after Run returns.
 */
using ChatManagerShared;
using Microsoft.Extensions.Configuration;
using Microsoft.Playwright;
using MimeTypes;
using Newtonsoft.Json;
using RabbitMQ.Client;
using Serilog;

namespace DalneRia
{
    public partial class Program
    {
        public static Account Account = new Account();
        public static IConnection? clientAgent = null;
        public static LazadaOutbox? Outbox = null;

        static async Task Main(string[] args)
        {
            // The settings path is the first argument, otherwise appsettings.json beside the
            // executable.
            await Run(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            // Run returns once consuming has been registered, so without this wait Main would
            // finish and the process would exit.
            ExitEvent.WaitOne();
        }

        /// <summary>
        /// Reads the settings, connects to RabbitMQ, starts the agent, then takes the CRM's
        /// commands from the agent's own queue.
        /// </summary>
        internal static async Task Run(string settingsPath)
        {
            // This must come first: it fills ChatM.Cfg, which Connect, OpenChat and Consume all
            // read.
            IConfiguration config = ChatM.LoadSettings(settingsPath);
            Account = config.GetSection("Account").Get<Account>() ?? new Account();
            // A missing section falls back to defaults, so both pacing bounds are zero.
            Session = config.GetSection("Session").Get<ChatM.ChatSessions>() ?? new ChatM.ChatSessions();
            storageStatePath = ChatM.Cfg.StorageState;
            clientAgent = ChatM.Connect();
            await Start();
            // Called last, so commands are only taken after Start has finished.
            ChatM.Consume(clientAgent, ChatM.Cfg.Rabbit_Queue, UpdateBot, ProcessMessage);
        }

        /// <summary>
        /// Never throws: a failure in OpenChat (step 1) or in storing its results (step 2) is only
        /// logged.
        /// </summary>
        static async Task InitBrowser()
        {
            int Step = 0;
            try
            {
                Step = 1;
                // PesanMasuk is an instance method, so an instance is made just to pass it as the
                // frame handler.
                Program program = new Program();
                LoginedUser = await OpenChat(LazadaSession, storageStatePath, program.PesanMasuk);
                Step = 2;
                Browser = LazadaSession.Browser;
                // True only when the user call succeeded and its body deserialized to a non-null
                // contact.
                IsLogined = LoginedUser != null;
                Log.Information("Chat logged in: {0} ({1})", LoginedUser?.Displayname, LoginedUser?.Id);
            }
            catch (Exception ex)
            {
                Log.Error($"InitBrowser step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens the seller chat in Chromium, with the saved storage state when there is one, hands
        /// every WebSocket frame the page receives to onFrame, and returns the logged-in seller.
        /// </summary>
        internal static async Task<LazadaContact?> OpenChat(LazadaSession session, string statePath, Action<IWebSocketFrame>? onFrame)
        {
            // Resolved with Uri rules: a ChatUrl ending in /chat/ gives /chat/api/, but one ending
            // in /chat gives /api/, because the last segment is replaced.
            session.ApiUrl = new Uri(new Uri(ChatM.Cfg.ChatUrl), "api/").ToString();
            session.Playwright = await Microsoft.Playwright.Playwright.CreateAsync();
            session.Browser = await session.Playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions
            {
                ExecutablePath = ChatM.Cfg.ChromiumPath,
                Headless = true,
                Args = new[] { "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync" },
            });
            session.Context = await session.Browser.NewContextAsync(new BrowserNewContextOptions
            {
                StorageStatePath = File.Exists(statePath) ? statePath : null,
            });
            session.Page = await session.Context.NewPageAsync();
            // Subscribed before GotoAsync so frames from sockets opened during page load are not
            // missed.
            if (onFrame != null)
                session.Page.WebSocket += (_, ws) => ws.FrameReceived += (_, frame) => onFrame(frame);
            await session.Page.GotoAsync(ChatM.Cfg.ChatUrl);

            IAPIResponse user = await session.Page.APIRequest.GetAsync($"{session.ApiUrl}user");
            // On failure it returns null without saving state or closing anything, and the session
            // fields stay set.
            if (!user.Ok)
                return null;
            // Saved only after a confirmed login, overwriting the file so the next run reuses the
            // session.
            await session.Context.StorageStateAsync(new BrowserContextStorageStateOptions { Path = statePath });
            return JsonConvert.DeserializeObject<LazadaContact>(await user.TextAsync());
        }

        /// <summary>
        /// On error, accountId is parsed as a long and non-numeric text falls back to Account.Id;
        /// the flag passed is whether the message was text. name only reaches the log.
        /// </summary>
        public static async Task sendMessage(string accountId, string message, string to, string caption, string type, string? fileName = null, long campaignId = 0, long detailId = 0, string? name = null)
        {
            string? error = await SendChat(LazadaSession, message, to, caption, type, fileName, campaignId, name);
            if (error != null)
                await RabbitAccountFailed(to, message, long.TryParse(accountId, out long id) ? id : Account.Id, type == "text", campaignId, error);
        }

        /// <summary>
        /// Adapts to AxInbox.SendMessage: it sends under this agent's account with no caption.
        /// </summary>
        public static Task sendMessageAxInbox(string to, string message, string type)
        {
            return sendMessage(Account.Id.ToString(), message, to, "", type);
        }

        /// <summary>
        /// Sends one message through the chat API: "text" as it is, "image", "video" or any other
        /// type (a file extension) as the file fetched from the URL in message, uploaded under
        /// fileName or the URL's name. Returns null when the API took it, else the error.
        /// </summary>
        internal static async Task<string?> SendChat(LazadaSession session, string message, string to, string caption, string type, string? fileName, long campaignId, string? name)
        {
            int Step = 0;
            try
            {
                Step = 1;
                // If OpenChat has not set Page, this throws and the catch returns the message as
                // the error.
                IAPIRequestContext api = session.Page!.APIRequest;
                IFormData form = api.CreateFormData();
                form.Set("to", to);
                IAPIResponse resp;
                string body;
                bool sent;
                if (type == "text")
                {
                    form.Set("message", message);
                    resp = await api.PostAsync($"{session.ApiUrl}send", new APIRequestContextOptions { Form = form });
                    body = await resp.TextAsync();
                    MessageData? data = JsonConvert.DeserializeObject<MessageData>(body);
                    // A send counts only when Code is 0 and Data is present, and the check below
                    // also requires an OK HTTP status.
                    sent = data?.Code == 0 && data.Data != null;
                }
                else
                {
                    Step = 2;
                    // The file is fetched through the same context, so URLs that need the session
                    // cookies work.
                    IAPIResponse file = await api.GetAsync(message);
                    if (!file.Ok)
                        throw new InvalidOperationException($"fetch {message} {file.Status}");
                    Step = 3;
                    bool media = type == "image" || type == "video";
                    // For media the extension comes from the URL path, so ".../a.png?x=1" gives
                    // "png"; any other type is itself the extension.
                    string ext = media ? Path.GetExtension(new Uri(message).AbsolutePath).TrimStart('.') : type;
                    string upName = Path.GetFileName(fileName ?? new Uri(message).AbsolutePath);
                    // The extension is appended when missing: fileName "report" with type "pdf"
                    // uploads as "report.pdf".
                    if (!upName.EndsWith($".{ext}"))
                        upName += $".{ext}";
                    form.Set("type", media ? type : "file");
                    form.Set("name", upName);
                    form.Set("caption", caption);
                    // MimeTypeMap maps the extension to its MIME type.
                    form.Set("file", new FilePayload { Name = upName, MimeType = MimeTypeMap.GetMimeType(ext), Buffer = await file.BodyAsync() });
                    resp = await api.PostAsync($"{session.ApiUrl}upload", new APIRequestContextOptions { Multipart = form });
                    body = await resp.TextAsync();
                    FileMessage? data = JsonConvert.DeserializeObject<FileMessage>(body);
                    sent = data?.Code == 0 && data.Data != null;
                }
                if (resp.Ok && sent)
                {
                    Log.Information("Sent {0} to {1} (campaign {2} {3})", type, to, campaignId, name);
                    return null;
                }
                Log.Error($"SendChat step {Step}: {resp.Url} {resp.Status}: {body}");
                // The status and body are returned as the error, which sendMessage forwards to
                // RabbitAccountFailed.
                return $"{resp.Status}: {body}";
            }
            catch (Exception ex)
            {
                Log.Error($"SendChat step {Step}: {ex.Message}");
                // The exception text becomes the error, so sendMessage reports it in the same way.
                return ex.Message;
            }
        }
    }
}
