/*
 * Starts the EvdaVel agent and keeps its process alive. Main passes the first argument, or
 * appsettings.json beside the executable, to Run. Run fills Account and Session from the settings,
 * reads the storage-state path and connects to RabbitMQ. It then calls Start and consumes the
 * configured queue, handing ChatM.Consume UpdateBot and a handler that calls ProcessMessage. Chat
 * login and sending go through DalneRia.Program, with this agent's own LazadaSession.
 */
using ChatManagerShared;
using Microsoft.Extensions.Configuration;
using RabbitMQ.Client;
using Serilog;

namespace EvdaVel
{
    public partial class Program
    {
        public static Account Account = new Account();
        public static Session Session = new Session();
        public static LazadaCoIdOutbox? Outbox = null;
        public static AxInbox? Inbox = null;
        public static Chatbot? Bot = null;
        public static Chatbot? SecondaryBot = null;
        public static IConnection? clientAgent = null;
        public static DalneRia.LazadaSession LazadaSession = new DalneRia.LazadaSession();
        private static string storageStatePath = "";

        static async Task Main(string[] args)
        {
            // Run returns once consuming has begun, so the infinite delay is what keeps the
            // process running.
            await Run(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            await Task.Delay(Timeout.Infinite);
        }

        /// <summary>
        /// Reads the settings, connects to RabbitMQ, starts the agent, then takes the CRM's
        /// commands from the agent's own queue.
        /// </summary>
        internal static async Task Run(string settingsPath)
        {
            IConfiguration config = ChatM.LoadSettings(settingsPath);
            // A missing Account or Session section gives a fresh default object instead of null.
            Account = config.GetSection("Account").Get<Account>() ?? new Account();
            Session = config.GetSection("Session").Get<Session>() ?? new Session();
            // This path is kept in a field so that InitBrowser can pass it to OpenChat.
            storageStatePath = ChatM.Cfg.StorageState;
            clientAgent = ChatM.Connect();
            await Start();
            ChatM.Consume(clientAgent, ChatM.Cfg.Rabbit_Queue, UpdateBot, msg =>
            {
                // The handler reports completion as soon as ProcessMessage returns, without
                // awaiting anything further.
                ProcessMessage(msg);
                return Task.CompletedTask;
            });
        }

        static async Task InitBrowser()
        {
            // Step records how far InitBrowser got, so the error log names the failing step.
            int Step = 0;
            try
            {
                Step = 1;
                DalneRia.LazadaContact? user = await DalneRia.Program.OpenChat(LazadaSession, storageStatePath, null);
                Log.Information("Chat logged in: {0} ({1})", user?.Displayname, user?.Id);
            }
            catch (Exception ex)
            {
                // A failed login is only logged, so the agent keeps running without a chat
                // session.
                Log.Error($"InitBrowser step {Step}: {ex.Message}");
            }
        }

        static Task sendMessage(string accountId, string message, string to, string caption, string type, string? fileName = null, long campaignId = 0, long detailId = 0, string? name = null)
        {
            // The message is sent through DalneRia's SendChat on this agent's LazadaSession.
            return DalneRia.Program.SendChat(LazadaSession, message, to, caption, type, fileName, campaignId, name);
        }

        static Task sendMessageAxInbox(string to, string message, string type)
        {
            // The message is sent as this agent's account, with an empty caption and no file name.
            return sendMessage(Account.Id.ToString(), message, to, "", type);
        }
    }
}
