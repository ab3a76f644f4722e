/*
 * Data shapes exchanged as JSON between the agents, the CRM and the bot engine. A RabbitMsg
 * carries one command together with a campaign (Data), a per-contact result (Detail) and a
 * contact; ChatM.Consume reads Data.Body of an "UpdateBot" command as an Account. Session holds
 * pacing bounds, ListRabbit tracks what was sent, IdNama and ObsalinFile describe destinations and
 * files for the outbox, and RsApi carries either an error or an output.
 */
namespace ChatManagerShared
{
    /// <summary>
    /// One seller account of the CRM with its chatbot settings; BotActive 1 turns the bot on.
    /// </summary>
    public class Account
    {
        /// <summary>
        /// Program.sendMessageAxInbox sends under this id, and sendMessage falls back to it when
        /// the account id it is given does not parse as a number.
        /// </summary>
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public int BotActive { get; set; }
        public string BotName { get; set; } = "";
        public string BotEngine { get; set; } = "";
        public string BotEndpoint { get; set; } = "";
        public string BotChannel { get; set; } = "";
        public string BotUsername { get; set; } = "";
        public string BotPassword { get; set; } = "";
        public string BotOptions { get; set; } = "";
        public string Channel { get; set; } = "";
    }

    /// <summary>
    /// Pacing of outgoing sends, in seconds.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// When these bounds reach LazadaOutbox, both ends are inclusive, since it draws
        /// Random.Next(min, max + 1); a max below min is raised to min, so 5 and 3 give a fixed
        /// 5-second wait.
        /// </summary>
        public int IntervalMin { get; set; }
        public int IntervalMax { get; set; }
    }

    /// <summary>
    /// The record exchanged with the CRM over RabbitMQ, in both directions.
    /// </summary>
    public class RabbitMsg
    {
        public long Id { get; set; }
        public long TenantId { get; set; }
        public string? Secret { get; set; }
        /// <summary>
        /// "UpdateBot" is the only value ChatM.Consume handles itself; every other non-null
        /// message, including one whose Cmd is null, goes to the agent's processMessage.
        /// </summary>
        public string? Cmd { get; set; }
        public string? Source { get; set; }
        public string? SenderId { get; set; }
        public string? SenderName { get; set; }
        public string? ToId { get; set; }
        public string? ToName { get; set; }
        /// <summary>
        /// These initializers keep Data, Detail and Contact non-null when the JSON omits them,
        /// which matters because Consume reads msg.Data.Body directly.
        /// </summary>
        public Campaign Data { get; set; } = new Campaign();
        public CampaignResult Detail { get; set; } = new CampaignResult();
        public CampaignContact Contact { get; set; } = new CampaignContact();
        public DateTime Created { get; set; }
    }

    public class Campaign
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? Desc { get; set; }
        public int Status { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int ChannelId { get; set; }
        public string? ChannelNm { get; set; }
        public string? AccountIds { get; set; }
        public string? ListIds { get; set; }
        public string? Tags { get; set; }
        public string? Subject { get; set; }
        public int ShortLink { get; set; }
        public int BodyType { get; set; }
        /// <summary>
        /// For an "UpdateBot" command this holds the JSON of an Account.
        /// </summary>
        public string? Body { get; set; }
        public string? BodyText { get; set; }
        public string? BodyHtml { get; set; }
        public string? Attachment { get; set; }
        public string? DataExcel { get; set; }
        public string? DataLookupBy { get; set; }
        public string? ColumnExcel { get; set; }
    }

    public class CampaignResult
    {
        public long Id { get; set; }
        public long CampaignId { get; set; }
        public long ContactId { get; set; }
        public string? Subject { get; set; }
        public int BodyType { get; set; }
        public string? Body { get; set; }
        public int Status { get; set; }
        public string? Tags { get; set; }
        public int IsRead { get; set; }
        public DateTime? ReadDate { get; set; }
        public DateTime? Created { get; set; }
        public DateTime? Sent { get; set; }
        public DateTime? Up { get; set; }
        public long ProcessBy { get; set; }
        public string? Note { get; set; }
        public string? ExtraJson { get; set; }
    }

    public class CampaignContact
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? ExtId { get; set; }
        public string? Username { get; set; }
        public string? AccesHash { get; set; }
    }

    /// <summary>
    /// Tracking record of a message sent for the CRM, matched later against its echo.
    /// </summary>
    public class ListRabbit
    {
        /// <summary>
        /// Records live in the static list ChatM.ListPsnRbtWa, which the whole process shares.
        /// </summary>
        public string? IdTo { get; set; }
        public string? IdFrom { get; set; }
        public string? IdAgent { get; set; }
        public long IdPesan { get; set; }
        public string? Pesan { get; set; }
        public bool dariCRM { get; set; }
        public string? ExtraJson { get; set; }
    }

    /// <summary>
    /// LazadaOutbox.AddMessage queues sends to each entry's Id, using an empty string when Id is
    /// null; Nama is not read there.
    /// </summary>
    public class IdNama
    {
        public string? Id { get; set; }
        public string? Nama { get; set; }

        public IdNama(string? id, string? name)
        {
            Id = id;
            Nama = name;
        }
    }

    /// <summary>
    /// LazadaOutbox takes the type from the text after the last dot of Filename, compared
    /// case-sensitively: "a.png" becomes "image", but "a.PNG" becomes "PNG". Name becomes the
    /// upload name unless it equals a fixed marker, which makes it null, and Caption is sent with
    /// the file.
    /// </summary>
    public class ObsalinFile
    {
        public string Filename { get; set; } = "";
        public string Caption { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public class UploadFile
    {
        public string? Filename { get; set; }
        public string? OriginalName { get; set; }
    }

    /// <summary>
    /// BotInit fills this with RsApi&lt;object&gt;: IsError and ErrMsg on failure, Output holding a
    /// ready note on success.
    /// </summary>
    public class RsApi<T>
    {
        public bool IsError { get; set; }
        public string? ErrMsg { get; set; }
        public T? Output { get; set; }
    }

    // Named only by the agents' using aliases.
    public class CVarIn { }
    public class CVarOut { }
    public class WaSender { }
}
