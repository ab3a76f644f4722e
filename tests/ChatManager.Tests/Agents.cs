using System.Text;
using ChatManagerShared;
using ChatManagerShared.Helpers;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChatManager.Tests;

/// <summary>
/// Test classes marked with the "agents" collection share one Agents instance for the whole run.
/// </summary>
[CollectionDefinition("agents")]
public class AgentsCollection : ICollectionFixture<Agents> { }

/// <summary>
/// The stand-in, both agents started by their own start with the tests' settings, and a reader
/// of the CRM queue that keeps every record published there.
/// </summary>
public sealed class Agents : IDisposable
{
    /// <summary>
    /// The client is static so that static helpers such as Buyer and Sent can use it; the
    /// constructor sets its base address.
    /// </summary>
    public static HttpClient Http = new HttpClient();
    /// <summary>
    /// The consumer callback adds records from a RabbitMQ thread, so every access is made under
    /// lock(Crm).
    /// </summary>
    public readonly List<RabbitMsg> Crm = new List<RabbitMsg>();
    private readonly IConnection Connection;
    private readonly IModel Channel;
    private readonly WebApplication StandIn;

    public Agents()
    {
        ChatM.LoadSettings("dalneria.settings.json");
        string chat = new Uri(new Uri(ChatM.Cfg.ChatUrl), "/").ToString();
        Http.BaseAddress = new Uri(chat);
        string files = Directory.CreateTempSubdirectory("standin-files").FullName;
        foreach (string name in new[] { "pic.png", "clip.mp4", "doc.pdf", "note.txt", "sound.ogg" })
            File.WriteAllBytes(Path.Combine(files, name), Encoding.UTF8.GetBytes($"bytes of {name}"));
        // Two sellers are set up, dalne and evda, and the bot password matches UpdateBot's default
        // "secret".
        StandIn = LazadaStandIn.StandIn.Build(new[] { $"--Urls={chat}", $"--Files={files}", "--Sellers:dalne:Name=Toko Dalne",
            "--Sellers:evda:Name=Toko Evda", "--Bot:Username=bot", "--Bot:Password=secret", "--Logging:LogLevel:Default=Warning" });
        StandIn.StartAsync().Wait();

        Connection = ChatM.Connect();
        Channel = Connection.CreateModel();
        string crm = $"{ChatM.Queue_Web}-{ChatM.Cfg.Rabbit_Domain}";
        // RabbitMQ rejects a redeclaration whose arguments differ, so the queue is declared with
        // the same TTL argument. The purge drops records left from earlier runs.
        Channel.QueueDeclare(crm, true, false, false, new Dictionary<string, object> { { "x-message-ttl", ChatM.RabbitExpired } });
        Channel.QueuePurge(crm);
        foreach (string queue in new[] { "Test-Lazada-101", "Test-LazadaCoId-202" })
        {
            // Purging the agent queues keeps stale commands from reaching the agents when they
            // start consuming.
            Channel.QueueDeclare(queue, true, false, false, null);
            Channel.QueuePurge(queue);
        }
        // Each Wait blocks until that agent has started and begun consuming its queue.
        DalneRia.Program.Run("dalneria.settings.json").Wait();
        EvdaVel.Program.Run("evdavel.settings.json").Wait();

        AsyncEventingBasicConsumer consumer = new AsyncEventingBasicConsumer(Channel);
        consumer.Received += (_, ea) =>
        {
            lock (Crm)
                Crm.Add(JsonConvert.DeserializeObject<RabbitMsg>(Encoding.UTF8.GetString(ea.Body.Span))!);
            return Task.CompletedTask;
        };
        // With auto-acknowledge, every delivered record is removed from the queue once it has been
        // added to Crm.
        Channel.BasicConsume(crm, true, consumer);
    }

    public void Publish(string queue, RabbitMsg msg)
    {
        // A RabbitMQ channel should not be used from several threads at once, hence the lock. The
        // default exchange routes by queue name.
        lock (Channel)
            Channel.BasicPublish("", queue, null, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(msg)));
    }

    public uint Consumers(string queue)
    {
        lock (Channel)
            return Channel.QueueDeclarePassive(queue).ConsumerCount;
    }

    /// <summary>The CRM records that match, once there are at least count of them.</summary>
    public Task<List<RabbitMsg>> CrmRecords(Func<RabbitMsg, bool> match, int count)
    {
        // Each probe filters the whole Crm list again. After the timeout, the matches found so far
        // are returned even if there are fewer than count.
        return Until(() =>
        {
            lock (Crm)
                return Task.FromResult(Crm.Where(match).ToList());
        }, l => l.Count >= count);
    }

    /// <summary>
    /// The probe runs at least once, then again every 200 ms until done holds or the time runs out.
    /// The last value is returned instead of an exception, so the caller's assertion shows what was
    /// missing.
    /// </summary>
    public static async Task<T> Until<T>(Func<Task<T>> probe, Func<T, bool> done, int seconds = 20)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            T value = await probe();
            if (done(value) || DateTime.UtcNow > end)
                return value;
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// The buyer id is "b-" plus eight hex digits; a fresh buyer lets each test filter the sent log
    /// and CRM records down to its own traffic.
    /// </summary>
    public static string NewBuyer() => "b-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>A buyer writes to the seller; type defaults to Text.</summary>
    public static async Task Buyer(object message)
    {
        HttpResponseMessage resp = await Http.PostAsync("buyer/message", new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json"));
        Assert.True(resp.IsSuccessStatusCode, await resp.Content.ReadAsStringAsync());
    }

    /// <summary>What the agent sent to a buyer, as "type:text" for texts and "type:name" for files.</summary>
    public static async Task<List<string>> Sent(string to, int count)
    {
        List<JObject> sent = await SentEntries(to, count);
        // For example, {type:"image", name:"pic.png"} becomes "image:pic.png".
        return sent.Select(x => $"{x["type"]}:{Shown(x)}").ToList();
    }

    /// <summary>
    /// Uploads record a null text, so their name is shown instead.
    /// </summary>
    public static string Shown(JObject sent) => sent.Value<string>("text") ?? sent.Value<string>("name")!;

    public static Task<List<JObject>> SentEntries(string to, int count)
    {
        return Until(async () => JArray.Parse(await Http.GetStringAsync($"sent?to={to}")).Cast<JObject>().ToList(), l => l.Count >= count);
    }

    /// <summary>
    /// The URL is built by plain concatenation, so BaseUrl must end with a slash.
    /// </summary>
    public static string StoreUrl(string name) => $"{ChatM.Cfg.BaseUrl}file/{name}";

    /// <summary>A message from the CRM to the buyer; source "OutboxCRM" is an agent reply.</summary>
    public static RabbitMsg Message(string to, string body, string attachment = "[]", string source = "OutboxCRM", long processBy = 101, long id = 0)
    {
        // Data.Id is fresh unless id is given. The tracking tests expect Note "77" to come back in
        // the agent's records.
        return new RabbitMsg
        {
            Id = IdGenerator2.NextId(),
            Cmd = "Send",
            Source = source,
            ToId = to,
            ToName = "Buyer",
            Data = new Campaign { Id = id == 0 ? IdGenerator2.NextId() : id, Name = "test", Attachment = attachment, Body = body },
            Detail = new CampaignResult { Id = 1, Body = body, ProcessBy = processBy, Note = "77", ExtraJson = "{\"ref\":\"" + to + "\"}" },
        };
    }

    public static string Attach(params (string File, string Original)[] files)
    {
        return JsonConvert.SerializeObject(files.Select(f => new UploadFile { Filename = f.File, OriginalName = f.Original }));
    }

    public static RabbitMsg UpdateBot(Account account, int botActive, string password = "secret")
    {
        // A JSON round-trip copies the account, so changing the copy leaves the agent's live
        // Account untouched.
        Account update = JsonConvert.DeserializeObject<Account>(JsonConvert.SerializeObject(account))!;
        update.BotActive = botActive;
        update.BotPassword = password;
        return new RabbitMsg { Cmd = "UpdateBot", Data = new Campaign { Body = JsonConvert.SerializeObject(update) } };
    }

    /// <summary>
    /// Each webhook type that ProcessMessage renders, then one it doesn't know; the agent must send
    /// exactly the rendering of each, and nothing for the unknown one.
    /// </summary>
    public async Task BotRepliesAreRendered(string queue, long processBy)
    {
        string b = NewBuyer();
        await Buyer(new { sellerId = queue.Contains("CoId") ? "evda" : "dalne", senderId = b, name = "Bot Buyer", text = "hai" });
        object[] hooks =
        {
            new { type = "text", payload = new { text = "hi" } },
            new { type = "image", payload = new { imageUrl = StoreUrl("pic.png") } },
            new { type = "audio", payload = new { audioUrl = StoreUrl("sound.ogg") } },
            new { type = "video", payload = new { videoUrl = StoreUrl("clip.mp4") } },
            new { type = "file", payload = new { fileUrl = StoreUrl("doc.pdf"), title = "report.pdf" } },
            new { type = "carousel", payload = new { items = new[] { new { title = "A", subtitle = "a", imageUrl = "u1" }, new { title = "B", subtitle = "b", imageUrl = "u2" } } } },
            new { type = "carousel", payload = new { items = new[] { new { title = "C" } } } },
            new { type = "card", payload = new { imageUrl = StoreUrl("pic.png") } },
            new { type = "location", payload = new { address = "Jl. Sudirman", latitude = "-6.2", longitude = "106.8" } },
            new { type = "choice", payload = new { text = "Pilih", options = new[] { new { label = "Ya", value = "1" } } } },
            new { type = "dropdown", payload = new { text = "Ukuran", options = new[] { new { label = "M", value = "m" } } } },
            new { type = "quickReply", payload = new { text = "unknown" } },
        };
        foreach (object hook in hooks)
        {
            RabbitMsg msg = Message(b, "", source: "BotpressCloud", processBy: processBy);
            // The message body is the serialized hook, with source "BotpressCloud".
            msg.Data.Body = JsonConvert.SerializeObject(hook);
            Publish(queue, msg);
        }
        // The test waits for 11 entries, one for each known hook, then 1.5 s more so that any send
        // for quickReply would also show.
        await SentEntries(b, 11);
        await Task.Delay(1500);
        string[] expected =
        {
            "text:Bot Toko: hi", "image:pic.png", "file:sound.ogg", "video:clip.mp4", "file:report.pdf",
            "text:Bot Toko: \n- A\na\nu1\n\n- B\nb\nu2\n", "text:Bot Toko: \n- C\n\n\n", "image:pic.png",
            "text:Bot Toko: https://maps.google.com/maps?q=-6.2,106.8&z=20",
            "text:Bot Toko: Pilih\n- Ya\n    ketik \"1\"", "text:Bot Toko: Ukuran\n- M\n    ketik \"m\"",
        };
        // Sends may arrive in any order, so both lists are sorted before comparing; audio is
        // expected as a "file" entry.
        Assert.Equal(expected.OrderBy(x => x), (await Sent(b, 11)).OrderBy(x => x));
    }

    public void Dispose()
    {
        Connection.Dispose();
        StandIn.StopAsync().Wait();
    }
}
