/*
 * Wraps the bot engine's HTTP API and feeds incoming chat messages to it. Chatbot logs in once
 * through BotInit and keeps the returned token, which each later BotProcess call sends as a bearer
 * header. AxInbox holds two delegates: it hands each message that has a sender and text to the bot
 * delegate without waiting, then sends any non-empty reply back through the send delegate. One
 * HttpClient, with a 30-second timeout, serves every Chatbot instance.
 */
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace ChatManagerShared
{
    /// <summary>
    /// Client of the bot engine at BotEndpoint: BotInit logs in, BotProcess asks for a reply.
    /// </summary>
    public class Chatbot
    {
        /// <summary>
        /// Static, so every instance shares one client; the 30-second timeout turns a hung engine
        /// into an exception, which BotInit reports as an error result and BotProcess passes to its
        /// caller.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string Engine;
        private readonly string Endpoint;
        private readonly string Username;
        private readonly string Password;
        /// <summary>
        /// Null until a successful BotInit, and still null if the login body has no "token";
        /// BotProcess sends whatever value is here when it is called.
        /// </summary>
        private string? Token = null;

        public Chatbot(string name, string engine, string endpoint, string channel, string username, string password, string options, string accountChannel)
        {
            Engine = engine;
            // Joined directly with "login" and "converse", so it needs a trailing slash: an
            // endpoint ending in /bot/ gives /bot/login.
            Endpoint = endpoint;
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Never throws: a non-success status or any exception becomes IsError with a message, and
        /// on success Output holds a ready note and Token is replaced.
        /// </summary>
        public async Task<RsApi<object>> BotInit()
        {
            RsApi<object> rs = new RsApi<object>();
            try
            {
                HttpResponseMessage resp = await Http.PostAsync($"{Endpoint}login", Json(new { username = Username, password = Password }));
                // The body is read before the status check so a failure message can quote it, for
                // example "engine login failed: 401 ...".
                string body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode)
                {
                    rs.IsError = true;
                    rs.ErrMsg = $"{Engine} login failed: {(int)resp.StatusCode} {body}";
                    return rs;
                }
                // A success body that is not JSON throws here and is reported by the catch below
                // as unreachable.
                Token = JObject.Parse(body)["token"]?.ToString();
                rs.Output = $"{Engine} ready at {Endpoint}";
            }
            catch (Exception ex)
            {
                rs.IsError = true;
                rs.ErrMsg = $"{Engine} unreachable: {ex.Message}";
            }
            return rs;
        }

        /// <summary>
        /// Unlike BotInit, failures propagate: a bad status throws HttpRequestException and a
        /// non-JSON body throws from JObject.Parse. A body without "reply" gives null.
        /// </summary>
        public async Task<string?> BotProcess(string senderId, string senderName, string text, string type)
        {
            HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, $"{Endpoint}converse")
            {
                Content = Json(new { userId = senderId, name = senderName, text, type }),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            HttpResponseMessage resp = await Http.SendAsync(req);
            string body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"{Engine} converse failed: {(int)resp.StatusCode} {body}");
            return JObject.Parse(body)["reply"]?.ToString();
        }

        private static StringContent Json(object value)
        {
            return new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");
        }
    }

    /// <summary>
    /// Incoming messages for the bot: each one is handed to botProcess and its reply sent back to
    /// the sender through sendMessage. With no bot set, nothing is sent.
    /// </summary>
    public class AxInbox
    {
        /// <summary>
        /// Program.sendMessageAxInbox has this shape.
        /// </summary>
        public delegate Task SendMessage(string to, string message, string type);
        public delegate Task<string?> BotProcess(string senderId, string senderName, string text, string type);

        public SendMessage? sendMessage = null;
        public BotProcess? botProcess = null;

        public AxInbox(Account account)
        {
        }

        public void AddMessage(string? senderId, string? senderName, string? text, string type)
        {
            // Copied to a local so that a reassignment between the null check and the call cannot
            // swap in null.
            BotProcess? bot = botProcess;
            if (bot == null || sendMessage == null || string.IsNullOrEmpty(senderId) || string.IsNullOrEmpty(text))
                return;
            // The task is discarded, so AddMessage returns at once; the reply runs in the
            // background and its errors are only logged.
            _ = Reply(bot, senderId, senderName ?? "", text, type);
        }

        private async Task Reply(BotProcess bot, string senderId, string senderName, string text, string type)
        {
            int Step = 0;
            try
            {
                Step = 1;
                string? reply = await bot(senderId, senderName, text, type);
                Step = 2;
                // A null or empty reply sends nothing, and a reply always goes as "text" whatever
                // the incoming type was.
                if (!string.IsNullOrEmpty(reply))
                    await sendMessage!(senderId, reply, "text");
            }
            catch (Exception ex)
            {
                // Step 1 means the bot call failed, step 2 the send.
                Log.Error($"AxInbox step {Step}: {ex.Message}");
            }
        }
    }
}
