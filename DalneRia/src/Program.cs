/*
 * Turns Lazada chat messages into queue records and publishes them as JSON to a RabbitMQ queue
 * named from ChatM.Queue_Web and ChatM.Cfg.Rabbit_Domain. RabbitContact and RabbitAccount look up
 * both parties in ListContact, fill a Campaign, a CampaignResult and a CampaignContact, and wrap
 * them in a RabbitMsg tagged with Cmd "Contact" or "Account". RabbitAccountFailed builds the same
 * shape for a send that failed. All three read shared static state (ListContact, LoginedUser,
 * Account, ChatM.CurrentUser), which must be set before a message arrives. Two recursive helpers
 * gather nested JSON arrays holding a target string, and nested classes map JSON payloads that
 * have code and data fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ChatManagerShared;
using ChatManagerShared.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalneRia;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using System.Diagnostics;
using System.Drawing;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Web;
using Websocket.Client;
using Websocket.Client.Models;

namespace DalneRia
{
    public partial class Program
    {
        public List<ListRabbit> ListPsnRbt = new List<ListRabbit>();

        #region "LAZADA"
        /// <summary>
        /// Channel id written into Data.ChannelId of every record built here, next to the channel
        /// name "Lazada".
        /// </summary>
        public static int ToolId = 4;
        /// <summary>
        /// When this is non-null and Account.BotActive is 1, RabbitContact also hands the incoming
        /// message to Inbox before publishing.
        /// </summary>
        public static Chatbot? Bot = null;
        public static Chatbot? SecondaryBot = null;
        public static AxInbox? Inbox = null;
        public static ChatM.ChatSessions Session = new ChatM.ChatSessions();
        public static LazadaSession LazadaSession = new LazadaSession();
        /// <summary>
        /// When a message is not FromMe, this user's Id becomes the record's ToId and its
        /// Displayname becomes the recipient name.
        /// </summary>
        public static LazadaContact? LoginedUser = null;
        /// <summary>
        /// Contact cache searched by Id. A party missing from it is replaced by a blank contact
        /// carrying only the id, so its name and photo come out as empty strings.
        /// </summary>
        public static List<LazadaContact> ListContact = new List<LazadaContact>();
        public static bool IsLogined = false;
        /// <summary>
        /// Created unsignaled (false), so a wait on it blocks until Set is called.
        /// </summary>
        public static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);
        public static Microsoft.Playwright.IBrowser? Browser = null;
        public static string LazadaVersionId = "";
        private static int RequestId = 0;
        private static int TaskId = 0;
        private static string AsbdId = "";
        private static long EpochId = 0;
        private static string storageStatePath = "";
        public static List<Dictionary<string, string>> MsgSent = new List<Dictionary<string, string>>();

        /// <summary>
        /// Builds a "Contact" record with Source "InboxCRM" for one message. Contact.Name and
        /// Detail.Subject describe the sender. The record may go to the bot inbox, and it is
        /// published only when IdFrom is non-empty. Exceptions are logged with the current Step and
        /// never rethrown.
        /// </summary>
        public static async Task RabbitContact(LazadaInbox message)
        {
            // Step is raised as the method advances, so each logged error shows how far the method
            // got before it failed.
            int Step = 0;
            try
            {
                Step = 1;
                // x-message-ttl is the RabbitMQ queue argument for per-message expiry in
                // milliseconds. It is given to the agent together with the same queue name that is
                // later used as the routing key.
                Dictionary<string, object> argm = new Dictionary<string, object>();
                argm.Add("x-message-ttl", ChatM.RabbitExpired);
                RabbitMQAgent? rabbitMQAgent = new RabbitMQAgent(clientAgent, Account, $"{ChatM.Queue_Web}-{ChatM.Cfg.Rabbit_Domain}", true, false, false, argm);

                Step = 2;
                // Both lookups return the first contact with a matching Id, or null. The null case
                // is filled in just below so later code can read Displayname and Image without a
                // check.
                var contactLazada = ListContact.FirstOrDefault(x => x.Id == message.IdFrom);
                var contactLazadaTo = ListContact.FirstOrDefault(x => x.Id == message.IdTo);
                if (contactLazada == null)
                {
                    contactLazada = new();
                    contactLazada.Id = message.IdFrom;
                }
                if (contactLazadaTo == null)
                {
                    contactLazadaTo = new();
                    contactLazadaTo.Id = message.IdTo;
                }
                var senderName = "";
                var senderPhoto = "";

                if (!string.IsNullOrEmpty(contactLazada.Displayname))
                    senderName = contactLazada.Displayname ?? "";

                if (!string.IsNullOrEmpty(contactLazada.Image))
                {
                    senderPhoto = contactLazada.Image;
                }
                string toName = "";
                // Recipient name rule: for an outgoing message it is the looked-up IdTo contact's
                // name, and for an incoming one it is the logged-in user's own name.
                if (message.FromMe)
                {
                    if (!string.IsNullOrEmpty(contactLazadaTo.Displayname))
                        toName = contactLazadaTo.Displayname ?? "";
                }
                else
                    toName = LoginedUser.Displayname ?? "";

                Log.Information("MsgFrom={0} To={1} Type={2} ", senderName, toName, message.Type.ToString());

                RabbitMsg LstQueue = new RabbitMsg();

                Campaign Data = new Campaign();
                CampaignResult Detail = new CampaignResult();
                CampaignContact Contact = new CampaignContact();
                // Set when the message quotes another one. It switches the body id to the aliased
                // form and Detail.Status to 11.
                bool isReply = false;

                // An exception in this block is only logged. Execution still reaches the bot step
                // and the publish with whatever fields were set before the failure.
                try
                {
                    Step = 3;
                    Data.Id = 0;
                    Data.Name = null;
                    Step = 4;
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = ToolId;
                    Data.ChannelNm = "Lazada";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    // BodyText carries the platform message id. For a reply it becomes id, marker,
                    // reply id: IdMessage "m1" with ReplyId "m0" gives "m1[-|<=IdAlias=>|-]m0".
                    Data.BodyText = message.IdMessage;
                    Data.BodyHtml = null;
                    Detail.Body = null;
                    Step = 5;
                    // The numeric message type is the default body type. Only the storage-limit
                    // case below replaces it.
                    Detail.BodyType = (int)message.Type;
                    if(!string.IsNullOrEmpty(message.ReplyId))
                    {
                        isReply = true;
                        Data.BodyText = message.IdMessage + "[-|<=IdAlias=>|-]" + message.ReplyId;
                    }
                    switch (message.Type)
                    {
                        case InboxTypeEnum.Text:
                            Detail.Body = message.Text;
                            break;
                        case InboxTypeEnum.Audio:
                        case InboxTypeEnum.Image:
                        case InboxTypeEnum.Video:
                        case InboxTypeEnum.Sticker:
                            // MediaUrl is overwritten on the message object itself, so later
                            // readers of the same LazadaInbox see the trimmed value. If the marker
                            // occurs twice, Split keeps only the text between the first two
                            // markers.
                            if (message.MediaUrl.Contains("[-|<=obsalin=>|-]"))
                            {
                                // Only the text after the first marker is kept as the body. If that text is
                                // the storage-limit notice, the record is sent with no body and
                                // BodyType LimitStorage instead of the media type.
                                message.MediaUrl = message.MediaUrl.Split("[-|<=obsalin=>|-]")[1];
                                if (message.MediaUrl == "Your storage reached limit. Upgrade your storage limit to upload new Files")
                                {
                                    Detail.Body = null;
                                    Detail.BodyType = (int)InboxTypeEnum.LimitStorage;
                                }                                   
                                else
                                {
                                    Detail.Body = message.MediaUrl;
                                }
                            }
                            else
                            {
                                Detail.Body = message.MediaUrl;
                            }
                            break;
                        // For posts, Detail.Body holds MediaUrl and Data.Body ends up as the JSON
                        // object below. The earlier plain-text assignment is replaced, and
                        // MediaUrl appears both as the body and as UserImage.
                        case InboxTypeEnum.Post:
                            Detail.Body = message.MediaUrl;
                            Data.Body = message.Text;
                            Data.Body = JsonConvert.SerializeObject(new Dictionary<string, object>
                                {
                                    { "Caption", message.Text },
                                    { "Username", message.Username },
                                    { "Displayname", message.Displayname },
                                    { "Link", message.PostUrl },
                                    { "Image", message.ThumbUrl },
                                    { "UserImage", message.MediaUrl },
                                });
                            break;
                        // Profiles set only Data.Body, so Detail.Body stays null and the bot step
                        // falls back to Data.BodyHtml, which is null in this method.
                        case InboxTypeEnum.Profile:
                            Data.Body = JsonConvert.SerializeObject(new Dictionary<string, object>
                                {
                                    { "Caption", message.Text },
                                    { "Username", message.Username },
                                    { "Displayname", message.Displayname },
                                    { "Link", message.ProfileUrl },
                                    { "Image", message.MediaUrl },
                                });
                            break;
                        // Other types keep Detail.Body null. They are logged at Debug level only
                        // and are still published.
                        default:
                            Log.Debug($"RabbitContact Step {Step}: Unexpected message type: {message.Type}");
                            break;
                    }

                    // Attachment is an empty JSON array string, not null.
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";
                    Step = 6;

                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    // Detail.Subject carries the sender's photo here. RabbitAccount puts the
                    // recipient's photo in the same field.
                    Detail.Subject = senderPhoto;
                    // Status is 11 for a reply and 1 otherwise. RabbitAccount uses the same
                    // mapping.
                    Detail.Status = isReply ? 11 : 1;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = Account.Id;
                    // Note is "0" for inbound contact records. RabbitAccount stores the agent id
                    // here instead.
                    Detail.Note = "0";
                    Step = 7;
                    Contact.Id = 0;
                    Contact.Name = senderName;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;
                    Step = 8;
                    // Each record gets a fresh id from IdGenerator2, plus the tenant id and secret
                    // of ChatM.CurrentUser.
                    LstQueue.Id = IdGenerator2.NextId();
                    LstQueue.TenantId = ChatM.CurrentUser.TenantId;
                    LstQueue.Secret = ChatM.CurrentUser.Secret;
                    LstQueue.Cmd = "Contact";
                    LstQueue.Source = "InboxCRM";
                    LstQueue.SenderId = message.IdFrom;
                    LstQueue.SenderName = senderName;
                    // Outgoing messages are addressed to IdTo. Incoming ones are addressed to the
                    // logged-in account.
                    LstQueue.ToId = message.FromMe ? message.IdTo : LoginedUser.Id;
                    LstQueue.ToName = toName;
                    LstQueue.Data = Data;
                    LstQueue.Detail = Detail;
                    LstQueue.Created = DateTime.Now.ToUniversalTime();
                    LstQueue.Contact = Contact;
                }
                catch(Exception ex)
                {
                    Log.Error($"RabbitContact step {Step}: {ex.Message}");
                }
                Step = 9;
                // The bot receives Detail.Body when it is non-empty and otherwise Data.BodyHtml,
                // always with kind "text" whatever the message type. Media messages therefore
                // reach the bot as their URL.
                if (Bot != null && Account.BotActive == 1)
                {
                    Inbox.AddMessage(LstQueue.SenderId, LstQueue.SenderName, ((Detail.Body != null && Detail.Body != "")? Detail.Body : Data.BodyHtml), "text");                  
                }
                Step = 10;
                // A message without IdFrom is built but not published, and nothing is logged for
                // it.
                if (!string.IsNullOrEmpty(message.IdFrom))
                {
                    // With the empty (default) exchange, RabbitMQ routes the message straight to
                    // the queue whose name equals the routing key, which is the same queue name
                    // passed to the agent.
                    rabbitMQAgent.BasicPublish(exchange: "", $"{ChatM.Queue_Web}-{ChatM.Cfg.Rabbit_Domain}", null, JsonConvert.SerializeObject(LstQueue));
                }
            }
            catch (Exception ex)
            {
                // Catches failures in agent creation, lookups, the bot step and publishing. The
                // returned task completes normally either way.
                Log.Error($"RabbitContact step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds an "Account" record with Source "Success" for a message on the account side.
        /// msgId goes to Data.Id and AgentId to Detail.Note. Unlike RabbitContact, Contact.Name and
        /// Detail.Subject describe the recipient, StickerNotFound gets an empty body, there is no
        /// bot step, and nothing is published if building the record throws.
        /// </summary>
        public static async Task RabbitAccount(LazadaInbox message, string AgentId = "0", long msgId = 0, bool dariCRM = false)
        {
            int Step = 0;
            try
            {
                Step = 4;
                Dictionary<string, object> argm = new Dictionary<string, object>();
                argm.Add("x-message-ttl", ChatM.RabbitExpired);
                RabbitMQAgent? rabbitMQAgent = new RabbitMQAgent(clientAgent, Account, $"{ChatM.Queue_Web}-{ChatM.Cfg.Rabbit_Domain}", true, false, false, argm);

                var contactLazada = ListContact.FirstOrDefault(x => x.Id == message.IdFrom);
                var contactLazadaTo = ListContact.FirstOrDefault(x => x.Id == message.IdTo);
                if (contactLazada == null)
                {
                    contactLazada = new();
                    contactLazada.Id = message.IdFrom;
                }
                if (contactLazadaTo == null)
                {
                    contactLazadaTo = new();
                    contactLazadaTo.Id = message.IdTo;
                }

                var senderName = "";
                if (!string.IsNullOrEmpty(contactLazada.Displayname))
                    senderName = contactLazada.Displayname ?? "";
                string toName = "";
                if (message.FromMe)
                {
                    if (!string.IsNullOrEmpty(contactLazadaTo.Displayname))
                        toName = contactLazadaTo.Displayname ?? "";
                }
                else
                    toName = LoginedUser.Displayname ?? "";
                // The recipient's image, or an empty string when the contact is unknown or has no
                // image.
                var toPhoto = "";
                if (!string.IsNullOrEmpty(contactLazadaTo.Image))
                {
                    toPhoto = contactLazadaTo.Image;
                }
                // The message line is logged only for records without a message id (msgId 0).
                if(msgId == 0)
                    Log.Information("MsgFrom={0} To={1} Type={2} ", senderName, toName, message.Type.ToString());
                Step = 5;
                RabbitMsg LstQueue = new RabbitMsg();

                Campaign Data = new Campaign();
                CampaignResult Detail = new CampaignResult();
                CampaignContact Contact = new CampaignContact();
                // Stays true unless the inner build throws. The publish below depends on it, so a
                // partly built record is never sent.
                bool LolosTryCatch = true;
                bool isReply = false;
                try
                {
                    Step = 6;

                    // Carries the caller's message id, which is 0 when none was given.
                    Data.Id = msgId;
                    Data.Name = null;
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = ToolId;
                    Data.ChannelNm = "Lazada";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";
                    Data.BodyText = message.IdMessage;
                    Data.BodyHtml = null;
                    Detail.Body = null;

                    Step = 5;
                    Detail.BodyType = (int)message.Type;
                    if (!string.IsNullOrEmpty(message.ReplyId))
                    {
                        isReply = true;
                        Data.BodyText = message.IdMessage + "[-|<=IdAlias=>|-]" + message.ReplyId;
                    }
                    switch (message.Type)
                    {
                        case InboxTypeEnum.Text:
                            Detail.Body = message.Text;         

                            break;
                        case InboxTypeEnum.Audio:
                        case InboxTypeEnum.Image:
                        case InboxTypeEnum.Video:
                        case InboxTypeEnum.Sticker:
                            if (message.MediaUrl.Contains("[-|<=obsalin=>|-]"))
                            {                               
                                message.MediaUrl = message.MediaUrl.Split("[-|<=obsalin=>|-]")[1];
                                if (message.MediaUrl == "Your storage reached limit. Upgrade your storage limit to upload new Files")
                                {
                                    Detail.Body = null;
                                    Detail.BodyType = (int)InboxTypeEnum.LimitStorage;
                                }
                                else
                                {
                                    Detail.Body = message.MediaUrl;
                                }
                            }
                            else
                            {
                                Detail.Body = message.MediaUrl;
                            }
                            break;
                        case InboxTypeEnum.Post:
                            Detail.Body = message.MediaUrl;
                            Data.Body = message.Text;
                            Data.Body = JsonConvert.SerializeObject(new Dictionary<string, object>
                                {
                                    { "Caption", message.Text },
                                    { "Username", message.Username },
                                    { "Displayname", message.Displayname },
                                    { "Link", message.PostUrl },
                                    { "Image", message.ThumbUrl },
                                    { "UserImage", message.MediaUrl },
                                });
                            break;

                        // A missing sticker is sent with an empty string body rather than null.
                        case InboxTypeEnum.StickerNotFound:              
                            Detail.Body = "";
                            break;

                        case InboxTypeEnum.Profile:
                            Data.Body = JsonConvert.SerializeObject(new Dictionary<string, object>
                                {
                                    { "Caption", message.Text },
                                    { "Username", message.Username },
                                    { "Displayname", message.Displayname },
                                    { "Link", message.ProfileUrl },
                                    { "Image", message.MediaUrl },
                                });
                            break;
                        default:
                            Log.Debug($"RabbitContact Step {Step}: Unexpected message type: {message.Type}");
                            break;
                    }
                    
                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = toPhoto;
                    Detail.Status = isReply? 11 : 1;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = Account.Id;
                    // Strips the marker "[-{=||=}-]" from the agent id before storing it, so
                    // "12[-{=||=}-]" becomes "12". The assignment inside the condition also
                    // updates the AgentId parameter.
                    Detail.Note = AgentId.Contains("[-{=||=}-]") ?   AgentId = AgentId.Replace("[-{=||=}-]", "") : AgentId;
                    Step = 8;
                    Contact.Id = 0;
                    // The contact here is the recipient, while RabbitContact names the sender.
                    Contact.Name = toName;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;
                    Step = 9;
                    LstQueue.Id = IdGenerator2.NextId();
                    LstQueue.TenantId = ChatM.CurrentUser.TenantId;
                    LstQueue.Secret = ChatM.CurrentUser.Secret;
                    LstQueue.Cmd = "Account";
                    LstQueue.Source = "Success";
                    LstQueue.SenderId = message.IdFrom;
                    LstQueue.SenderName = senderName;
                    LstQueue.ToId = message.FromMe ? message.IdTo : LoginedUser.Id;
                    LstQueue.ToName = toName;
                    LstQueue.Data = Data;
                    LstQueue.Detail = Detail;
                    LstQueue.Contact = Contact;
                    LstQueue.Created = DateTime.Now.ToUniversalTime();
                }
                catch(Exception ex)
                {
                    LolosTryCatch = false;
                    Log.Error($"RabbitAccount step {Step}: {ex.Message}");
                }
                Step = 99;
                // Publishes only a fully built record, to the same queue and default exchange as
                // RabbitContact.
                if (LolosTryCatch)
                {
                    rabbitMQAgent.BasicPublish(exchange: "", $"{ChatM.Queue_Web}-{ChatM.Cfg.Rabbit_Domain}", null, JsonConvert.SerializeObject(LstQueue));
                }
                
            }
            catch (Exception ex)
            {
                Log.Error($"RabbitAccount step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds an "Account" record with Source "Failed" for a message that could not be sent to
        /// the id in to. The sent text or media goes in Detail.Body and errorMsg goes in
        /// Detail.Subject. The record is published even if the inner build threw, carrying whatever
        /// fields were set by then.
        /// </summary>
        public static async Task RabbitAccountFailed(string to, string message, long accountId, bool tipeText, long msgId, string errorMsg)
        {
            int Step = 0;
            try
            {
                Step = 4;
                Dictionary<string, object> argm = new Dictionary<string, object>();
                argm.Add("x-message-ttl", ChatM.RabbitExpired);
                RabbitMQAgent? rabbitMQAgent = new RabbitMQAgent(clientAgent, Account, $"{ChatM.Queue_Web}-{ChatM.Cfg.Rabbit_Domain}", true, false, false, argm);

                Step = 5;
                RabbitMsg LstQueue = new RabbitMsg();

                Campaign Data = new Campaign();
                CampaignResult Detail = new CampaignResult();
                CampaignContact Contact = new CampaignContact();
                try
                {
                    // The sender is the logged-in user only when one is set. Otherwise SenderId
                    // and SenderName keep their defaults.
                    if (LoginedUser != null)
                    {
                        LstQueue.SenderId = LoginedUser.Id;
                        LstQueue.SenderName = LoginedUser.Displayname ?? "";
                    }
                    Step = 6;
                    // The failed message's id is carried in Data.Id so the receiver can match it
                    // with the original send.
                    Data.Id = msgId;
                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = ToolId;
                    Data.ChannelNm = "Lazada";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";
                    Data.BodyText = "";
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";
                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = errorMsg;
                    // Failed sends only distinguish Text from everything else, which goes as Image.
                    // The error text rides in Detail.Subject.
                    Detail.BodyType = tipeText ? (int)InboxTypeEnum.Text : (int)InboxTypeEnum.Image;
                    Detail.Body = message;
                    Detail.Status = 1;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    // ProcessBy comes from the accountId argument, not from Account.Id as in the
                    // other two methods.
                    Detail.ProcessBy = accountId;
                    Detail.Note = null;
                    Step = 8;
                    Contact.Id = 0;
                    Contact.Name = null;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;
                    Step = 9;
                    LstQueue.Id = IdGenerator2.NextId();
                    LstQueue.TenantId = ChatM.CurrentUser.TenantId;
                    LstQueue.Secret = ChatM.CurrentUser.Secret;
                    LstQueue.Cmd = "Account";
                    LstQueue.Source = "Failed";
                    LstQueue.SenderId = LstQueue.SenderId != null? LstQueue.SenderId : null;
                    LstQueue.SenderName = LstQueue.SenderName != null? LstQueue.SenderName : null;
                    // The failed target is the given id. ToName and every Contact field are null
                    // because no contact lookup is done.
                    LstQueue.ToId = to;
                    LstQueue.ToName = null;
                    LstQueue.Data = Data;
                    LstQueue.Detail = Detail;
                    LstQueue.Created = DateTime.Now.ToUniversalTime();
                    LstQueue.Contact = Contact;
                }
                catch (Exception ex)
                {
                    Log.Error($"RabbitAccountFailed step {Step}: {ex.Message}", "Error");
                }
                Step = 99;
           
                // Unconditional publish: there is no success flag here, unlike RabbitAccount.
                rabbitMQAgent.BasicPublish(exchange: "", $"{ChatM.Queue_Web}-{ChatM.Cfg.Rabbit_Domain}", null, JsonConvert.SerializeObject(LstQueue));

            }
            catch (Exception ex)
            {
                Log.Error($"RabbitAccountFailed step {Step}: {ex.Message}", "Error");
            }
        }
        #endregion

        /// <summary>
        /// Depth-first walk over nested JSON arrays. Each array that directly holds a string
        /// element equal to e.target is added to e.contactArray. For [["a",["x","t"]]] with target
        /// "t", only ["x","t"] is added. An array holding the target twice is added twice.
        /// </summary>
        private static void CollectContactArrays(JArray array, ref ContactBatch e)
        {
            foreach (JToken s in array)
            {
                // An element is either an array or a string, never both. Arrays are searched
                // recursively, and e is passed by ref so every level adds to the caller's batch.
                if (s.Type == JTokenType.Array)
                {
                    CollectContactArrays((JArray)s, ref e);
                }
                if (s.Type == JTokenType.String)
                {
                    if (e.target == s.ToString())
                    {
                        e.contactArray.Add(array);
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as CollectContactArrays, but a string matches when e.target.Contains returns
        /// true for it. The enclosing array is stored under its second element as the key. For
        /// ["msg","id7","hello"] matching "hello", the key is "id7".
        /// </summary>
        private static void CollectMessageArrays(JArray array, ref MessageBatch e)
        {
            foreach (JToken s in array)
            {
                if (s.Type == JTokenType.Array)
                {
                    CollectMessageArrays((JArray)s, ref e);
                }
                if (s.Type == JTokenType.String)
                {
                    if (e.target.Contains(s.ToString()))
                    {
                        // Only the first array seen for each key is kept, so repeated messages are
                        // not added again. A matching array needs at least two elements for
                        // array[1] to exist.
                        if (!e.msgList.ContainsKey(array[1].ToString()))
                        {
                            e.msgList.Add(array[1].ToString(), array);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a JSON reply of the form {"code":..., "data":{...}} through Newtonsoft's
        /// JsonProperty names.
        /// </summary>
        private class MessageData
        {
            [JsonProperty("code")]
            public int Code { get; set; }

            [JsonProperty("data")]
            public Data Data { get; set; }
        }

        /// <summary>
        /// Fields of a text-message reply. ParentReply is typed object, so Newtonsoft fills it with
        /// whatever JSON token is present, or null.
        /// </summary>
        private class Data
        {
            [JsonProperty("message_id")]
            public long MessageId { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("from")]
            public string From { get; set; }

            [JsonProperty("from_user_name")]
            public string FromUserName { get; set; }

            [JsonProperty("start_time")]
            public string StartTime { get; set; }

            [JsonProperty("parent_reply")]
            public object ParentReply { get; set; }

            [JsonProperty("source")]
            public string Source { get; set; }

            [JsonProperty("local_id")]
            public string LocalId { get; set; }
        }

        /// <summary>
        /// Same code/data envelope as MessageData, but for replies about a file or media message.
        /// </summary>
        public class FileMessage
        {
            [JsonProperty("code")]
            public int Code { get; set; }

            [JsonProperty("data")]
            public FileData Data { get; set; }
        }

        /// <summary>
        /// Fields of a file-message reply. AttachmentType is kept as the raw integer, and FilePath
        /// is the stored file's path as returned.
        /// </summary>
        public class FileData
        {
            [JsonProperty("attachment_type")]
            public int AttachmentType { get; set; }

            [JsonProperty("file_path")]
            public string FilePath { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }

            [JsonProperty("message_id")]
            public long MessageId { get; set; }

            [JsonProperty("start_time")]
            public string StartTime { get; set; }

            [JsonProperty("parent_reply")]
            public object ParentReply { get; set; }
        }
    }
}
