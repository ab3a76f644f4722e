/*
 * Tests the agent that serves the test queue for processBy 202 by driving it through the shared
 * Agents fixture. Each test publishes RabbitMQ messages as a fake buyer or operator, then checks
 * what reached the chat and which records landed in ChatM.ListPsnRbtWa. Tests in the "agents"
 * collection share one started agent, so CoId's static state carries over between them.
 */
using ChatManagerShared;
using Newtonsoft.Json.Linq;
using Xunit;
using CoId = EvdaVel.Program;

namespace ChatManager.Tests;

[Collection("agents")]
public class EvdaVelTests
{
    /// <summary>
    /// The agent is expected to hold exactly one consumer on this queue once it has started.
    /// </summary>
    private const string Queue = "Test-LazadaCoId-202";
    private readonly Agents Agents;

    public EvdaVelTests(Agents agents) => Agents = agents;

    /// <summary>
    /// Opens a chat by having a fresh buyer say hello, so that later replies have a conversation to
    /// go into.
    /// </summary>
    private static async Task<string> NewBuyer()
    {
        string b = Agents.NewBuyer();
        await Agents.Buyer(new { sellerId = "evda", senderId = b, name = "Rina", text = "halo" });
        return b;
    }

    /// <summary>
    /// Picks out the stored records of one message by matching IdPesan against the message's
    /// Data.Id.
    /// </summary>
    private static List<ListRabbit> Records(RabbitMsg msg) => ChatM.ListPsnRbtWa.Where(x => x.IdPesan == msg.Data.Id).ToList();

    [Fact]
    public void StartOpensTheChatAndConsumesItsQueue()
    {
        Assert.IsType<EvdaVel.LazadaCoIdOutbox>(CoId.Outbox);
        Assert.NotNull(CoId.Inbox!.sendMessage);
        Assert.EndsWith("?seller=evda", CoId.LazadaSession.Page!.Url);
        Assert.True(File.Exists("test-evda.state.json"));
        Assert.Equal(1u, Agents.Consumers(Queue));
    }

    [Fact]
    public async Task CampaignIsQueuedWithExtraJsonAndSentPaced()
    {
        string b = await NewBuyer();
        RabbitMsg msg = Agents.Message(b, "Promo", Agents.Attach(("doc.pdf", "Katalog.pdf")), "Campaign", 202);
        Agents.Publish(Queue, msg);

        // The shown name of an attachment is its display name, "Katalog.pdf", not the file name
        // "doc.pdf".
        List<JObject> sent = await Agents.SentEntries(b, 2);
        Assert.Equal(new[] { "Promo", "Katalog.pdf" }, sent.Select(Agents.Shown));
        // The two sends must be at least 0.9 s apart, which checks that campaign sends are paced.
        Assert.True(sent[1]["time"]!.ToObject<DateTime>() - sent[0]["time"]!.ToObject<DateTime>() >= TimeSpan.FromSeconds(0.9));
        Assert.Equal(new[] { "Promo", "Katalog.pdf" }, Records(msg).Select(x => x.Pesan));
        Assert.All(Records(msg), x => Assert.Equal(msg.Detail.ExtraJson, x.ExtraJson));
    }

    [Fact]
    public async Task StopDropsOnlyItsOwnCampaignAndStartDoesNothing()
    {
        string b = await NewBuyer();
        RabbitMsg keep = Agents.Message(b, "tetap", source: "Campaign", processBy: 202);
        RabbitMsg stopped = Agents.Message(b, "berhenti", source: "Campaign", processBy: 202);
        Agents.Publish(Queue, keep);
        Agents.Publish(Queue, stopped);
        // Stop carries the id of the second campaign message, so only that one is dropped and
        // "tetap" still goes out.
        RabbitMsg stop = Agents.Message(b, "berhenti", source: "Campaign", processBy: 202, id: stopped.Data.Id);
        stop.Cmd = "Stop";
        RabbitMsg start = Agents.Message(b, "mulai", source: "Campaign", processBy: 202);
        start.Cmd = "Start";
        Agents.Publish(Queue, stop);
        Agents.Publish(Queue, start);

        Assert.Equal(new[] { "text:tetap" }, await Agents.Sent(b, 1));
        // Waiting 4.5 s and then expecting no further sends shows that neither the stopped message
        // nor Start produced anything late.
        await Task.Delay(4500);
        Assert.Equal(new[] { "text:tetap" }, await Agents.Sent(b, 0));
        Assert.Empty(Records(start));
    }

    [Fact]
    public Task BotpressCloudRepliesAreRendered() => Agents.BotRepliesAreRendered(Queue, 202);

    [Fact]
    public async Task AgentReplySendsTextAndAttachmentsWithExtraJsonRecords()
    {
        string b = await NewBuyer();
        // Text in the form lat[-{=||=}-]lng must come out as a Google Maps link at zoom 21, here
        // -6.2 and 106.8.
        RabbitMsg msg = Agents.Message(b, "-6.2[-{=||=}-]106.8", Agents.Attach(("pic.png", ""), ("clip.mp4", "Klip.mp4"), ("note.txt", "")), processBy: 202);
        Agents.Publish(Queue, msg);

        string maps = "https://maps.google.com/maps?q=-6.2,106.8&z=21";
        // An empty display name falls back to the file name, as with pic.png and note.txt.
        Assert.Equal(new[] { $"text:{maps}", "image:pic.png", "video:Klip.mp4", "file:note.txt" }, await Agents.Sent(b, 4));
        // The text gives one record whose IdAgent ends with the separator, and all three
        // attachments together give one "file" record.
        Assert.Equal(new[] { (maps, "77[-{=||=}-]"), ("file", "77") }, Records(msg).Select(x => (x.Pesan!, x.IdAgent!)));
        Assert.All(Records(msg), x => Assert.Equal(msg.Detail.ExtraJson, x.ExtraJson));
    }

    [Fact]
    public async Task UpdateBotSwitchesTheBotOnWithANewInboxAndOff()
    {
        AxInbox before = CoId.Inbox!;
        Agents.Publish(Queue, Agents.UpdateBot(CoId.Account, 1));
        // Turning the bot on must swap in a new inbox whose botProcess is set, so the test polls
        // until that happens.
        AxInbox on = await Agents.Until(() => Task.FromResult(CoId.Inbox!), inbox => inbox.botProcess != null);
        Assert.NotSame(before, on);
        Assert.Equal("Halo Rina, kami terima pesan \"ada stok\" (2 kata).", await on.botProcess!("b-1", "Rina", "ada stok", "text"));

        Agents.Publish(Queue, Agents.UpdateBot(CoId.Account, 0));
        // Turning it off clears both bots but keeps the same inbox and only drops its botProcess.
        Assert.Null(await Agents.Until(() => Task.FromResult(CoId.SecondaryBot), bot => bot == null));
        Assert.Null(CoId.Bot);
        Assert.Same(on, CoId.Inbox);
        Assert.Null(on.botProcess);
    }
}
