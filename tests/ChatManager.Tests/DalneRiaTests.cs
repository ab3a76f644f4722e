using ChatManagerShared;
using Newtonsoft.Json.Linq;
using Xunit;
using Lazada = DalneRia.Program;

namespace ChatManager.Tests;

[Collection("agents")]
public class DalneRiaTests
{
    private const string Queue = "Test-Lazada-101";
    private readonly Agents Agents;

    public DalneRiaTests(Agents agents) => Agents = agents;

    private static Task Buyer(string id, object? more = null)
    {
        JObject msg = JObject.FromObject(new { sellerId = "dalne", senderId = id, name = "Budi", photo = "http://photo/budi.jpg", text = "halo" });
        // Merge lets fields in more replace the defaults while keeping the rest; for example, new
        // { type = "Audio" } still sends name Budi and text "halo".
        if (more != null)
            msg.Merge(JObject.FromObject(more));
        return Agents.Buyer(msg);
    }

    [Fact]
    public void StartLogsInToTheChatAndConsumesItsQueue()
    {
        Assert.True(Lazada.IsLogined);
        Assert.Equal("dalne", Lazada.LoginedUser!.Id);
        Assert.NotNull(Lazada.Outbox);
        // A count of exactly one shows that the agent consumes its queue and only once.
        Assert.Equal(1u, Agents.Consumers(Queue));
    }

    [Fact]
    public async Task AgentReplySendsTextThenEachAttachment()
    {
        string b = Agents.NewBuyer();
        await Buyer(b);
        string att = Agents.Attach(("pic.png", ""), ("clip.mp4", "Klip.mp4"), ("doc.pdf", "Katalog.pdf"), ("note.txt", ""));
        // The body puts latitude and longitude on either side of the separator. The expected
        // result is a maps link with z=21, and an attachment without an original name keeps its
        // file name.
        Agents.Publish(Queue, Agents.Message(b, "-6.2[-{=||=}-]106.8", att));

        List<string> sent = await Agents.Sent(b, 5);
        // The text is sent first, then the attachments in the order they were given.
        Assert.Equal(new[] { "text:https://maps.google.com/maps?q=-6.2,106.8&z=21", "image:pic.png", "video:Klip.mp4", "file:Katalog.pdf", "file:note.txt" }, sent);
        // Entry 1 is pic.png, recorded with the content type sent in its upload.
        Assert.Equal("image/png", (await Agents.SentEntries(b, 5))[1]["contentType"]!.ToString());
    }

    [Fact]
    public async Task CampaignIsSentThroughThePacedOutbox()
    {
        string b = Agents.NewBuyer();
        await Buyer(b);
        // Source "Campaign" routes this message through the paced outbox instead of a direct send.
        Agents.Publish(Queue, Agents.Message(b, "Promo hari ini", Agents.Attach(("pic.png", "promo.png")), "Campaign"));

        List<JObject> sent = await Agents.SentEntries(b, 2);
        Assert.Equal(new[] { "Promo hari ini", "promo.png" }, sent.Select(Agents.Shown));
        TimeSpan gap = sent[1]["time"]!.ToObject<DateTime>() - sent[0]["time"]!.ToObject<DateTime>();
        // A gap of at least 0.9 s between the text and the attachment shows that the outbox paces
        // its sends.
        Assert.True(gap >= TimeSpan.FromSeconds(0.9), $"sends {gap} apart");
    }

    [Fact]
    public Task BotpressCloudRepliesAreRendered() => Agents.BotRepliesAreRendered(Queue, 101);

    [Fact]
    public async Task BuyerMessagesOfEachTypeReachTheCrm()
    {
        string b = Agents.NewBuyer();
        await Buyer(b, new { text = "halo", replyId = "m-1" });
        foreach (string type in new[] { "Audio", "Image", "Video", "Sticker", "StickerNotFound" })
            await Buyer(b, new { type, mediaUrl = type == "Image" ? "thumb[-|<=obsalin=>|-]http://media/Image" : $"http://media/{type}" });
        await Buyer(b, new { type = "Post", text = "cek ini", mediaUrl = "http://media/user", username = "budi", postUrl = "http://post/1", thumbUrl = "http://thumb/1" });
        await Buyer(b, new { type = "Profile", text = "profil", username = "toko", displayname = "Toko", profileUrl = "http://profile/1" });

        // Eight records are expected: the text, five media types, Post and Profile.
        List<RabbitMsg> crm = await Agents.CrmRecords(x => x.SenderId == b, 8);
        Assert.All(crm, x => Assert.Equal(("Contact", "InboxCRM", "Budi", "http://photo/budi.jpg", "dalne"), (x.Cmd, x.Source, x.Contact.Name, x.Detail.Subject, x.ToId)));
        // ToDictionary throws on a repeated code, so this line also checks that every type gets
        // its own BodyType.
        Dictionary<int, RabbitMsg> byType = crm.ToDictionary(x => x.Detail.BodyType);
        Assert.Equal(new[] { 1, 2, 3, 4, 7, 24, 25, 26 }, byType.Keys.Order());
        Assert.Equal(("halo", 11), (byType[1].Detail.Body, byType[1].Detail.Status));
        // The reply id is appended to BodyText after the IdAlias separator.
        Assert.EndsWith("[-|<=IdAlias=>|-]m-1", byType[1].Data.BodyText);
        Assert.Equal("http://media/Sticker", byType[7].Detail.Body);
        Assert.Equal("http://media/Image", byType[3].Detail.Body);
        Assert.Equal("http://post/1", JObject.Parse(byType[24].Data.Body!)["Link"]!.ToString());
        Assert.Equal("http://profile/1", JObject.Parse(byType[25].Data.Body!)["Link"]!.ToString());
    }

    [Fact]
    public async Task EchoesAreMatchedToTheirTrackingRecords()
    {
        string b = Agents.NewBuyer();
        await Buyer(b);
        RabbitMsg[] replies = { Agents.Message(b, "satu"), Agents.Message(b, "dua"), Agents.Message(b, "", Agents.Attach(("pic.png", ""))) };
        foreach (RabbitMsg reply in replies)
            Agents.Publish(Queue, reply);
        RabbitMsg bot = Agents.Message(b, "", source: "BotpressCloud");
        bot.Data.Body = "{\"type\":\"text\",\"payload\":{\"text\":\"tanpa catatan\"}}";
        Agents.Publish(Queue, bot);

        // Four tracking records are expected: one for each of the three replies and one for the
        // bot message.
        List<RabbitMsg> crm = await Agents.CrmRecords(x => x.Cmd == "Account" && x.ToId == b, 4);
        Assert.All(crm, x => Assert.Equal(("Success", "dalne"), (x.Source, x.SenderId)));
        // The records are sorted so that Data.Id 0 comes last. Replies keep their campaign id and
        // Note "77", and the attachment has BodyType 3. The bot message, which has no tracking
        // record, comes back with id 0 and note "0".
        Assert.Equal(new[] { (replies[0].Data.Id, "77", 1), (replies[1].Data.Id, "77", 1), (replies[2].Data.Id, "77", 3), (0L, "0", 1) },
            crm.Select(x => (x.Data.Id, x.Detail.Note!, x.Detail.BodyType)).OrderBy(x => x.Item1 == 0).ThenBy(x => x.Item1));
        // Once the echoes are matched, no pending entry for this buyer remains in ListPsnRbtWa.
        Assert.DoesNotContain(ChatM.ListPsnRbtWa.ToList(), x => x.IdTo == b);

        // The seller's own video, sent from elsewhere, with the media link after the marker.
        await Buyer("dalne", new { name = "Toko Dalne", type = "Video", mediaUrl = $"thumb[-|<=obsalin=>|-]http://media/{b}" });
        // Sender "dalne" is the logged-in seller, so this echo is recorded as Success, with the
        // link after the separator as its body.
        Assert.Single(await Agents.CrmRecords(x => x.Source == "Success" && x.Detail.Body == $"http://media/{b}", 1));
    }

    [Fact]
    public async Task FailedSendsArePublishedAndTheAgentGoesOn()
    {
        string ghost = Agents.NewBuyer(), b = Agents.NewBuyer();
        await Buyer(b);
        Agents.Publish(Queue, Agents.Message(ghost, "ke pembeli yang tidak ada"));
        Agents.Publish(Queue, Agents.Message(b, "lampiran rusak", "{not json"));
        // missing.png is not in the files folder, so its send fails with a 404. The check that
        // follows shows that only "masih jalan" reached the buyer.
        Agents.Publish(Queue, Agents.Message(b, "masih jalan", Agents.Attach(("missing.png", ""))));

        List<RabbitMsg> failed = await Agents.CrmRecords(x => x.Source == "Failed" && (x.ToId == ghost || x.ToId == b), 2);
        Assert.Equal(ghost, failed[0].ToId);
        Assert.Equal((1, "ke pembeli yang tidak ada"), (failed[0].Detail.BodyType, failed[0].Detail.Body));
        Assert.Contains($"unknown buyer {ghost}", failed[0].Detail.Subject);
        Assert.Equal((b, 3), (failed[1].ToId, failed[1].Detail.BodyType));
        Assert.Contains("404", failed[1].Detail.Subject);
        Assert.Equal(new[] { "text:masih jalan" }, await Agents.Sent(b, 1));
    }

    [Fact]
    public async Task BuyerTextIsAnsweredByTheBot()
    {
        Agents.Publish(Queue, Agents.UpdateBot(Lazada.Account, 1));
        await Agents.Until(() => Task.FromResult(Lazada.SecondaryBot), bot => bot != null);
        try
        {
            string b = Agents.NewBuyer();
            await Buyer(b, new { name = "Sari", text = "ada warna merah" });
            Assert.Equal(new[] { "text:Halo Sari, kami terima pesan \"ada warna merah\" (3 kata)." }, await Agents.Sent(b, 1));
        }
        finally
        {
            // Switching the bot off in finally keeps bot replies out of the other tests.
            Agents.Publish(Queue, Agents.UpdateBot(Lazada.Account, 0));
            await Agents.Until(() => Task.FromResult(Lazada.Bot), bot => bot == null);
        }
    }

    [Fact]
    public async Task UpdateBotSwitchesTheBotOnAndOffWithoutRestart()
    {
        Agents.Publish(Queue, Agents.UpdateBot(Lazada.Account, 1));
        Assert.NotNull(await Agents.Until(() => Task.FromResult(Lazada.SecondaryBot), bot => bot != null));
        Assert.Equal(1, Lazada.Account.BotActive);

        Agents.Publish(Queue, Agents.UpdateBot(Lazada.Account, 0));
        Assert.Null(await Agents.Until(() => Task.FromResult(Lazada.Bot), bot => bot == null));
        // Turning the bot off also clears the inbox's botProcess.
        Assert.Null(Lazada.Inbox!.botProcess);
        string b = Agents.NewBuyer();
        await Buyer(b);
        await Agents.CrmRecords(x => x.SenderId == b, 1);
        // The test waits until the buyer's message has reached the CRM, then 1.5 s more; Sent with
        // count 0 returns at once, and an empty list shows no bot reply was sent.
        await Task.Delay(1500);
        Assert.Empty(await Agents.Sent(b, 0));
    }
}
