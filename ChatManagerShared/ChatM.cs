using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;

namespace ChatManagerShared
{
    /// <summary>
    /// State shared by the agents of the Chat Manager: settings, the CRM queue and the tracking
    /// records of sent messages.
    /// </summary>
    public static class ChatM
    {
        public static Config Cfg { get; set; } = new Config();
        public static LoginUser CurrentUser { get; set; } = new LoginUser();
        public static string Queue_Web { get; set; } = "ChatWeb";
        /// <summary>x-message-ttl of the CRM queue, in milliseconds.</summary>
        public static int RabbitExpired { get; set; } = 86400000;
        public static List<ListRabbit> ListPsnRbtWa = new List<ListRabbit>();

        public class Config
        {
            public string Rabbit_Host { get; set; } = "localhost";
            public string Rabbit_User { get; set; } = "guest";
            public string Rabbit_Password { get; set; } = "guest";
            public string Rabbit_Domain { get; set; } = "";
            /// <summary>The agent's own queue, where the CRM's commands arrive.</summary>
            public string Rabbit_Queue { get; set; } = "";
            /// <summary>The CRM's address; its file store is at {BaseUrl}file/{name}.</summary>
            public string BaseUrl { get; set; } = "";
            /// <summary>The seller chat page; the chat API is at {ChatUrl}api/.</summary>
            public string ChatUrl { get; set; } = "";
            public string ChromiumPath { get; set; } = "";
            public string StorageState { get; set; } = "";
        }

        public class LoginUser
        {
            public long TenantId { get; set; }
            public string? Secret { get; set; }
        }

        public class ChatSessions : Session { }

        /// <summary>
        /// A reply of the bot engine, with type naming the kind of payload.
        /// </summary>
        public class BotCloudWebhook
        {
            public string? type { get; set; }
            public dynamic? payload { get; set; }
        }

        public static ILogger GetSerilogsAgent(string channel, string accountName)
        {
            return new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.Console()
                .WriteTo.File(Path.Combine(AppContext.BaseDirectory, "logs", $"{channel}-{accountName}-.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
        }

        /// <summary>
        /// Reads the settings file into Cfg, CurrentUser, Queue_Web and RabbitExpired, and returns
        /// it for the agent's own sections.
        /// </summary>
        public static IConfiguration LoadSettings(string path)
        {
            IConfiguration config = new ConfigurationBuilder().AddJsonFile(Path.GetFullPath(path)).Build();
            IConfigurationSection section = config.GetSection("ChatM");
            Cfg = section.GetSection("Cfg").Get<Config>() ?? new Config();
            CurrentUser = section.GetSection("CurrentUser").Get<LoginUser>() ?? new LoginUser();
            Queue_Web = section.GetValue("Queue_Web", Queue_Web)!;
            RabbitExpired = section.GetValue("RabbitExpired", RabbitExpired);
            return config;
        }

        public static IConnection Connect()
        {
            ConnectionFactory factory = new ConnectionFactory
            {
                HostName = Cfg.Rabbit_Host,
                UserName = Cfg.Rabbit_User,
                Password = Cfg.Rabbit_Password,
                DispatchConsumersAsync = true,
            };
            return factory.CreateConnection();
        }

        /// <summary>
        /// Consumes the agent's own queue, one RabbitMsg at a time: Cmd "UpdateBot" hands the Account
        /// in Data.Body to updateBot, any other goes to processMessage.
        /// </summary>
        public static IModel Consume(IConnection connection, string queue, Action<Account> updateBot, Func<RabbitMsg, Task> processMessage)
        {
            IModel channel = connection.CreateModel();
            channel.QueueDeclare(queue, true, false, false, null);
            AsyncEventingBasicConsumer consumer = new AsyncEventingBasicConsumer(channel);
            consumer.Received += async (sender, ea) =>
            {
                int Step = 0;
                try
                {
                    Step = 1;
                    RabbitMsg? msg = JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(ea.Body.Span));
                    Step = 2;
                    if (msg?.Cmd == "UpdateBot")
                        updateBot(JsonConvert.DeserializeObject<Account>(msg.Data.Body ?? "")!);
                    else if (msg != null)
                        await processMessage(msg);
                }
                catch (Exception ex)
                {
                    Log.Error($"Consume step {Step}: {ex.Message}");
                }
            };
            channel.BasicConsume(queue, true, consumer);
            return channel;
        }
    }

    /// <summary>
    /// Declares a queue on the agent's RabbitMQ connection and publishes JSON text to it. Agents of
    /// one connection share a channel, since a new agent is made for every record.
    /// </summary>
    public class RabbitMQAgent
    {
        private static readonly ConditionalWeakTable<IConnection, IModel> Channels = new ConditionalWeakTable<IConnection, IModel>();
        private readonly IModel Channel;

        public RabbitMQAgent(IConnection clientAgent, Account account, string queue, bool durable, bool exclusive, bool autoDelete, IDictionary<string, object>? arguments)
        {
            lock (Channels)
            {
                if (!Channels.TryGetValue(clientAgent, out IModel? channel) || channel.IsClosed)
                {
                    channel = clientAgent.CreateModel();
                    Channels.AddOrUpdate(clientAgent, channel);
                }
                Channel = channel;
                Channel.QueueDeclare(queue, durable, exclusive, autoDelete, arguments);
            }
        }

        public void BasicPublish(string exchange, string routingKey, IBasicProperties? basicProperties, string body)
        {
            lock (Channels)
            {
                Channel.BasicPublish(exchange, routingKey, basicProperties, Encoding.UTF8.GetBytes(body));
            }
        }
    }
}
