/*
 * Takes one chat message from a message queue and routes it by its Source. Campaign messages are
 * added to or removed from the outbox. Bot webhook replies become outgoing chat messages chosen by
 * payload type. All other messages send their text or location first and then each attachment.
 * Tracking records are appended to ChatM.ListPsnRbtWa, each add under a lock on that list, and any
 * exception is caught and logged with the last step reached.
 */
using Microsoft.Extensions.Configuration;
using ChatManagerShared;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using System.Data.SQLite;
using System.Net.WebSockets;
using Websocket.Client;
using Microsoft.Playwright;

namespace EvdaVel
{
    public partial class Program
    {
        /// <summary>
        /// Declared async void, so callers cannot await it or see when it finishes. Everything
        /// after the step counter is inside the try, so errors end in the log instead of reaching
        /// the caller.
        /// </summary>
        private static async void ProcessMessage(RabbitMsg chat)
        {
            // Set before each stage so the catch can report which stage threw; it starts at 0.
            var step = 0;
            try
            {
                step = 3;
                var msgData = chat.Data;
                var detail = chat.Detail;

                step = 5;
                // The body as the single text passed to the outbox on the campaign path.
                List<string> messages = new List<string> { detail.Body };

                // The only recipient given to the outbox, built from the message's target id and
                // name.
                List<IdNama> idNamaList = new List<IdNama>
                {
                    new(chat.ToId, chat.ToName)
                };
                List<ObsalinFile> attachments = new List<ObsalinFile>();
                // Stays empty unless the body holds a location; once set, the maps link replaces
                // the text both in the tracking record and in the sent message.
                var mapsUrl = "";

                step = 6;
                // Display names of the attachments, in upload order; the campaign path adds one
                // tracking record per name.
                var fileNames = new List<string>();
                if (!string.IsNullOrEmpty(msgData.Attachment))
                {
                    step = 7;
                    // Attachment is a JSON array of uploaded files. Each file's URL is the
                    // configured base URL plus "file/" plus the stored name, so "a.png" becomes
                    // BaseUrl + "file/a.png". Uploads with no original name get the placeholder
                    // name, which the send loop checks for later.
                    var attachment = Newtonsoft.Json.JsonConvert.DeserializeObject<UploadFile[]>(msgData.Attachment);
                    foreach (var file in attachment)
                    {
                        attachments.Add(new ObsalinFile()
                        {
                            Filename = ChatM.Cfg.BaseUrl + "file/" + file.Filename,
                            Caption = "",
                            Name = string.IsNullOrEmpty(file.OriginalName) ? "[-|<=WhatsApp=>|-]" : file.OriginalName
                        });
                        fileNames.Add(string.IsNullOrEmpty(file.OriginalName) ? "[-|<=WhatsApp=>|-]" : file.OriginalName);

                    }
                }

                step = 8;
                if (chat.Source == "Campaign")
                {
                    // Stop deletes the outbox entry with this message id and Start does nothing.
                    // Any other command queues the text and attachments in the outbox and records
                    // the message for tracking.
                    if (chat.Cmd == "Stop")
                        Outbox.DeleteMessage(msgData.Id);
                    else if (chat.Cmd == "Start")
                        return;
                    else
                    {
                        Outbox.AddMessage(idNamaList, messages, attachments, false, msgData.Id, detail.Id, detail.ProcessBy);
                        // The record for the text, with Note used as the agent id, or "0" when
                        // Note is null.
                        lock (ChatM.ListPsnRbtWa) ChatM.ListPsnRbtWa.Add(new ListRabbit
                        {
                            IdTo = chat.ToId,
                            IdFrom = chat.Detail.ProcessBy.ToString(),
                            IdAgent = chat.Detail.Note == null ? "0" : chat.Detail.Note,
                            IdPesan = msgData.Id,
                            Pesan = detail.Body,
                            dariCRM = chat.Source== "OutboxCRM",
                            ExtraJson = detail.ExtraJson
                        });

                        if (fileNames.Count() > 0)
                            foreach (var fileName in fileNames)
                            {
                                // One more record per attachment, carrying the file name instead
                                // of the text, so a message with two files yields three records in
                                // all.
                                lock (ChatM.ListPsnRbtWa) ChatM.ListPsnRbtWa.Add(new ListRabbit
                                {
                                    IdTo = chat.ToId,
                                    IdFrom = chat.Detail.ProcessBy.ToString(),
                                    IdAgent = chat.Detail.Note == null ? "0" : chat.Detail.Note,
                                    IdPesan = msgData.Id,
                                    Pesan = fileName,
                                    dariCRM = chat.Source== "OutboxCRM",
                                    ExtraJson = detail.ExtraJson
                                });
                            }
                    }
                }
                else if (chat.Source == "BotpressCloud")
                {

                    // For the bot, Body holds the webhook JSON. A null webhook or payload sends
                    // nothing and logs nothing.
                    var botRes = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatM.BotCloudWebhook>(chat.Data.Body);
                    if (botRes != null)
                    {
                        if (botRes.payload != null)
                        {
                            // Account supplies the bot name that prefixes text-style replies.
                            var acc = Account;
                            switch (botRes.type)
                            {
                                // Each case below sends only when the payload fields it needs are
                                // present; otherwise nothing is sent for that reply.
                                case "text":
                                    if (botRes.payload.text != null)
                                        await sendMessage(detail.ProcessBy.ToString(), acc.BotName + ": " + botRes.payload.text.ToString(), chat.ToId, "", "text", campaignId: msgData.Id);
                                    break;
                                case "image":

                                    if (botRes.payload.imageUrl != null)
                                        await sendMessage(detail.ProcessBy.ToString(), botRes.payload.imageUrl.ToString(), chat.ToId, "", "image", campaignId: msgData.Id);
                                    break;
                                case "audio":

                                    if (botRes.payload.audioUrl != null)
                                    {
                                        string realUrl = botRes.payload.audioUrl.ToString();
                                        // The last dot-separated part of the URL's file name is sent
                                        // as the message type, so "clip.ogg?v=1" gives "ogg". A name
                                        // with no dot passes in whole.
                                        var ext = Path.GetFileName(new Uri(realUrl).AbsolutePath).Split('.');
                                        var ex = ext[ext.Length - 1];
                                        await sendMessage(detail.ProcessBy.ToString(), botRes.payload.audioUrl.ToString(), chat.ToId, "", ex, campaignId: msgData.Id);
                                    }
                                    break;
                                case "video":

                                    if (botRes.payload.videoUrl != null)
                                        await sendMessage(detail.ProcessBy.ToString(), botRes.payload.videoUrl.ToString(), chat.ToId, "", "video", campaignId: msgData.Id);
                                    break;
                                case "file":

                                    // Both URL and title are required. The part after the last dot
                                    // of the title is sent as the type, and the title cut at the
                                    // first ".ext" is sent as the name, so "report.pdf" gives type
                                    // "pdf" and name "report". A title with no dot is sent whole
                                    // as both type and name.
                                    if (botRes.payload.fileUrl != null && botRes.payload.title != null)
                                    {
                                        string fileName = botRes.payload.title.ToString();
                                        var ext = fileName.Split('.');
                                        var ex = ext[ext.Length - 1];
                                        await sendMessage(detail.ProcessBy.ToString(), botRes.payload.fileUrl.ToString(), chat.ToId, "", ex, fileName.Split(string.Concat(".", ex))[0], campaignId: msgData.Id);
                                    }
                                    break;
                                case "location":

                                    if (botRes.payload.address != null && botRes.payload.latitude != null && botRes.payload.longitude != null)
                                    {
                                        // The latitude and longitude go into a maps query link
                                        // with zoom 20, sent as bot-prefixed text. The address
                                        // must be present, but it is not part of the link.
                                        var linkGmaps = $"https://maps.google.com/maps?q={botRes.payload.latitude.ToString()},{botRes.payload.longitude.ToString()}&z=20";

                                        await sendMessage(detail.ProcessBy.ToString(), string.Concat(acc.BotName, ": ", linkGmaps), chat.ToId, "", "text", campaignId: msgData.Id);
                                    }
                                    break;
                                case "choice":
                                    if (botRes.payload.options != null)
                                    {
                                        var opts = "";
                                        var opt = "";

                                        // Each option becomes "- label" followed by an indented
                                        // ketik line holding its value, and options are joined by
                                        // newlines. Options A/a and B/b give "- A", "    ketik
                                        // \"a\"", "- B", "    ketik \"b\"" on four lines.
                                        foreach (var opc in botRes.payload.options)
                                        {
                                            opt = "- " + opc.label.ToString() + "\n" + $"    ketik \"{opc.value.ToString()}\"";

                                            opts += opts == "" ? opt : "\n" + opt;
                                        }

                                        // An empty options list leaves opts empty, and nothing is
                                        // sent.
                                        if (opts != "")
                                        {
                                            // The question text comes first; if it is null, the
                                            // line after the bot name is empty.
                                            await sendMessage(detail.ProcessBy.ToString(), acc.BotName + ": " + botRes.payload.text?.ToString() + "\n" + opts, chat.ToId, "", "text", campaignId: msgData.Id);
                                        }
                                    }
                                    break;
                                case "dropdown":
                                    // Rendered exactly as choice.
                                    if (botRes.payload.options != null)
                                    {
                                        var opts = "";
                                        var opt = "";

                                        foreach (var opc in botRes.payload.options)
                                        {
                                            opt = "- " + opc.label.ToString() + "\n" + $"    ketik \"{opc.value.ToString()}\"";

                                            opts += opts == "" ? opt : "\n" + opt;
                                        }

                                        if (opts != "")
                                        {
                                            await sendMessage(detail.ProcessBy.ToString(), acc.BotName + ": " + botRes.payload.text?.ToString() + "\n" + opts, chat.ToId, "", "text", campaignId: msgData.Id);
                                        }
                                    }
                                    break;
                                case "carousel":
                                    if (botRes.payload.items != null)
                                    {
                                        var strItems = "";
                                        var line = "";

                                        foreach (var it in botRes.payload.items)
                                        {
                                            // Each item is title, subtitle and image URL on
                                            // separate lines, with a trailing newline, so items
                                            // are separated by a blank line. A missing field
                                            // leaves its line empty.
                                            line = "- " + it.title?.ToString() + "\n" + it.subtitle?.ToString() + "\n" + it.imageUrl?.ToString() + "\n" + "";

                                            strItems += strItems == "" ? line : "\n" + line;
                                        }

                                        if (strItems != "")
                                        {
                                            // The bot name is followed by a newline, then the
                                            // items.
                                            await sendMessage(detail.ProcessBy.ToString(), string.Concat(acc.BotName, ": \n", strItems), chat.ToId, "", "text", campaignId: msgData.Id);
                                        }
                                    }
                                    break;
                                case "card":
                                    // Only the card's image URL is sent, as an image message.
                                    if (botRes.payload.imageUrl != null)
                                        await sendMessage(detail.ProcessBy.ToString(), botRes.payload.imageUrl.ToString(), chat.ToId, "", "image", campaignId: msgData.Id);
                                    break;
                                default:
                                    // An unknown type is logged as a warning, and nothing is sent.
                                    Log.Warning(string.Concat("ProcessMessage -> BotpressCloud -> ", botRes.type, " not found in case"));
                                    break;
                            }
                        }
                    }
                }
                else
                {

                    // A body with the separator marker is read as two parts put into the maps
                    // query with zoom 21, so "1.2", marker, "3.4" gives q=1.2,3.4.
                    if (detail.Body.Contains("[-{=||=}-]"))
                    {
                        var loc = detail.Body.Split("[-{=||=}-]");
                        if (loc.Length > 0)
                        {
                            mapsUrl = $"https://maps.google.com/maps?q={loc[0]},{loc[1]}&z=21";
                        }
                    }

                    // For a location, the record stores the maps link as Pesan and appends the
                    // separator marker to the agent id taken from Note.
                    if (detail.Body != "")
                        lock (ChatM.ListPsnRbtWa) ChatM.ListPsnRbtWa.Add(new ListRabbit
                        {
                            IdTo = chat.ToId,
                            IdFrom = chat.Detail.ProcessBy.ToString(),
                            IdAgent = chat.Detail.Note == null ? "0" : (mapsUrl != "" ? string.Concat(chat.Detail.Note, "[-{=||=}-]") : chat.Detail.Note),
                            IdPesan = msgData.Id,
                            Pesan = detail.Body == "" ? fileNames.FirstOrDefault() : (mapsUrl != "" ? mapsUrl : detail.Body),
                            dariCRM = chat.Source== "OutboxCRM",
                            ExtraJson = detail.ExtraJson
                        });

                    if (fileNames.Count > 0)
                        fileNames.Remove(fileNames.FirstOrDefault());

                    // The text is sent before any attachment, and msgData.Name goes with every
                    // send on this path.
                    if (detail.Body != "")
                        await sendMessage(detail.ProcessBy.ToString(), mapsUrl != "" ? mapsUrl : detail.Body, chat.ToId, "", "text", campaignId: msgData.Id, name: msgData.Name);

                    // With Body cleared, the attachment branch below depends only on whether any
                    // attachments exist.
                    detail.Body = "";

                    if (attachments.Count() > 0 && detail.Body == "")
                    {
                        // A single "file" record stands for all attachments, unlike the campaign
                        // path, which records each name.
                        lock (ChatM.ListPsnRbtWa) ChatM.ListPsnRbtWa.Add(new ListRabbit
                        {
                            IdTo = chat.ToId,
                            IdFrom = chat.Detail.ProcessBy.ToString(),
                            IdAgent = chat.Detail.Note == null ? "0" : chat.Detail.Note,
                            IdPesan = msgData.Id,
                            Pesan = "file",
                            dariCRM = chat.Source== "OutboxCRM",
                            ExtraJson = detail.ExtraJson
                        });
                        step = 13;
                        foreach (var f in attachments)
                        {
                            var filename = f.Filename;

                            // The extension is the text after the last dot of the full file URL,
                            // and it is compared without regard to case.
                            var ext = filename.Split('.');
                            if (ext.Length > 0)
                            {
                                var ex = ext[ext.Length - 1];
                                // The extension test ignores case, so "PNG" is sent as an image
                                // and "MP4" as a video.
                                if (ex.ToLower() == "png" || ex.ToLower() == "jpg" || ex.ToLower() == "jpeg")
                                {
                                    // Images are sent with the attachment's caption, which is
                                    // always empty here, and with no file name.
                                    await sendMessage(detail.ProcessBy.ToString(), filename, chat.ToId, f.Caption, "image", campaignId: msgData.Id, name:  msgData.Name);
                                }
                                else if (ex.ToLower() == "mp4")
                                {
                                    // The name is the original name cut at ".ext", so "clip.mp4"
                                    // gives "clip".
                                    await sendMessage(detail.ProcessBy.ToString(), f.Filename, chat.ToId, f.Caption, "video", f.Name.Split(string.Concat(".", ex))[0], campaignId: msgData.Id, name: msgData.Name);
                                }
                                else if (f.Name == "[-|<=WhatsApp=>|-]")
                                {
                                    // Uploads with no original name take their name from the file
                                    // URL cut at ".ext", and the extension is sent as the type, so
                                    // BaseUrl + "file/a.pdf" gives the name BaseUrl + "file/a".
                                    await sendMessage(detail.ProcessBy.ToString(), f.Filename, chat.ToId, f.Caption, ex, f.Filename.Split(string.Concat(".", ex))[0], campaignId: msgData.Id, name: msgData.Name);
                                }
                                else
                                {
                                    // Other files send their extension as the type and the
                                    // original name unchanged, extension included.
                                    await sendMessage(detail.ProcessBy.ToString(), f.Filename, chat.ToId, f.Caption, ex, f.Name, campaignId: msgData.Id, name: msgData.Name);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message and the step are logged; the stack trace is not.
                Log.Error($"ProcessMessage step {step}: {ex.Message}");
            }
        }
    }

}
