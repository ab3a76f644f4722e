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
        /// Callers cannot await this method, so every failure has to end in the catch below, which
        /// only logs it with the last step reached.
        /// </summary>
        private static async void ProcessMessage(RabbitMsg chat)
        {
            // The step value is only for the error log and should be set before each phase.
            var step = 0;
            try
            {
                step = 1;
                step = 2;
                step = 3;
                var msgData = chat.Data;
                var detail = chat.Detail;

                step = 5;
                List<string> messages = new List<string> { detail.Body };

                List<IdNama> idNamaList = new List<IdNama>
                {
                    new(chat.ToId, chat.ToName)
                };
                List<ObsalinFile> attachments = new List<ObsalinFile>();
                var noteTag = "";

                step = 6;
                var fileNames = new List<string>();
                if (!string.IsNullOrEmpty(msgData.Attachment))
                {
                    step = 7;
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
                    // Stop removes the queued outbox entry for this id. Start does nothing. Any
                    // other command queues the message and its report records.
                    if (chat.Cmd == "Stop")
                        Outbox.DeleteMessage(msgData.Id);
                    else if (chat.Cmd == "Start")
                        return;
                    else
                    {
                        Outbox.AddMessage(idNamaList, messages, attachments, false, msgData.Id, detail.Id, detail.ProcessBy);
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

                        // Each file gets its own report record under the same IdPesan, with the
                        // file's display name as its text.
                        if (fileNames.Count() > 0)
                            foreach (var fileName in fileNames)
                            {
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

                    // For the bot, Body holds the webhook JSON. A null payload or inner payload
                    // sends nothing and logs nothing.
                    var payload = Newtonsoft.Json.JsonConvert.DeserializeObject<ChatM.BotCloudWebhook>(chat.Data.Body);
                    if (payload != null)
                    {
                        if (payload.payload != null)
                        {
                            // Bot replies start with this account's bot name.
                            var acc = Account;
                            switch (payload.type)
                            {
                                case "text":
                                    if (payload.payload.text != null)
                                        await sendMessage(detail.ProcessBy.ToString(), acc.BotName + ": " + payload.payload.text.ToString(), chat.ToId, "", "text", campaignId: msgData.Id);
                                    break;
                                case "image":

                                    if (payload.payload.imageUrl != null)
                                        await sendMessage(detail.ProcessBy.ToString(), payload.payload.imageUrl.ToString(), chat.ToId, "", "image", campaignId: msgData.Id);
                                    break;
                                case "audio":

                                    if (payload.payload.audioUrl != null)
                                    {
                                        string fileName = payload.payload.audioUrl.ToString();
                                        // The last dot-separated part of the URL's file name is sent
                                        // as the message type, so "clip.ogg?v=1" gives "ogg". A name
                                        // with no dot passes in whole.
                                        var filethumbs = Path.GetFileName(new Uri(fileName).AbsolutePath).Split('.');
                                        var filethumb = filethumbs[filethumbs.Length - 1];
                                        await sendMessage(detail.ProcessBy.ToString(), payload.payload.audioUrl.ToString(), chat.ToId, "", filethumb, campaignId: msgData.Id);
                                    }
                                    break;
                                case "video":

                                    if (payload.payload.videoUrl != null)
                                        await sendMessage(detail.ProcessBy.ToString(), payload.payload.videoUrl.ToString(), chat.ToId, "", "video", campaignId: msgData.Id);
                                    break;
                                case "file":

                                    if (payload.payload.fileUrl != null && payload.payload.title != null)
                                    {
                                        string fileName = payload.payload.title.ToString();
                                        var filethumbs = fileName.Split('.');
                                        var filethumb = filethumbs[filethumbs.Length - 1];
                                        // The name is the title before ".ext", so "report.pdf"
                                        // gives "report".
                                        await sendMessage(detail.ProcessBy.ToString(), payload.payload.fileUrl.ToString(), chat.ToId, "", filethumb, fileName.Split(string.Concat(".", filethumb))[0], campaignId: msgData.Id);
                                    }
                                    break;
                                case "location":

                                    // The address must be present, but only latitude and longitude
                                    // go into the link (zoom 20).
                                    if (payload.payload.address != null && payload.payload.latitude != null && payload.payload.longitude != null)
                                    {
                                        var linkGmaps = $"https://maps.google.com/maps?q={payload.payload.latitude.ToString()},{payload.payload.longitude.ToString()}&z=20";

                                        await sendMessage(detail.ProcessBy.ToString(), string.Concat(acc.BotName, ": ", linkGmaps), chat.ToId, "", "text", campaignId: msgData.Id);
                                    }
                                    break;
                                case "choice":
                                    if (payload.payload.options != null)
                                    {
                                        var lbl = "";
                                        var txt = "";

                                        foreach (var dt in payload.payload.options)
                                        {
                                            // Each option becomes "- label", then an indented
                                            // ketik "value" line. Options are joined by newlines,
                                            // so an empty list sends nothing.
                                            txt = "- " + dt.label.ToString() + "\n" + $"    ketik \"{dt.value.ToString()}\"";

                                            lbl += lbl == "" ? txt : "\n" + txt;
                                        }

                                        if (lbl != "")
                                        {
                                            await sendMessage(detail.ProcessBy.ToString(), acc.BotName + ": " + payload.payload.text?.ToString() + "\n" + lbl, chat.ToId, "", "text", campaignId: msgData.Id);
                                        }
                                    }
                                    break;
                                // This is formatted the same way as choice.
                                case "dropdown":
                                    if (payload.payload.options != null)
                                    {
                                        var lbl = "";
                                        var txt = "";

                                        foreach (var dt in payload.payload.options)
                                        {
                                            txt = "- " + dt.label.ToString() + "\n" + $"    ketik \"{dt.value.ToString()}\"";

                                            lbl += lbl == "" ? txt : "\n" + txt;
                                        }

                                        if (lbl != "")
                                        {
                                            await sendMessage(detail.ProcessBy.ToString(), acc.BotName + ": " + payload.payload.text?.ToString() + "\n" + lbl, chat.ToId, "", "text", campaignId: msgData.Id);
                                        }
                                    }
                                    break;
                                case "carousel":
                                    if (payload.payload.items != null)
                                    {
                                        var strItems = "";
                                        var line = "";

                                        foreach (var dt in payload.payload.items)
                                        {
                                            // Each item is title, subtitle and image URL on
                                            // separate lines, with a trailing newline, so items
                                            // are separated by a blank line. A missing field
                                            // leaves its line empty.
                                            line = "- " + dt.title?.ToString() + "\n" + dt.subtitle?.ToString() + "\n" + dt.imageUrl?.ToString() + "\n" + "";

                                            strItems += strItems == "" ? line : "\n" + line;
                                        }

                                        if (strItems != "")
                                        {
                                            await sendMessage(detail.ProcessBy.ToString(), string.Concat(acc.BotName, ": \n", strItems), chat.ToId, "", "text", campaignId: msgData.Id);
                                        }
                                    }
                                    break;
                                case "card":
                                    // Only the card image is sent.
                                    if (payload.payload.imageUrl != null)
                                        await sendMessage(detail.ProcessBy.ToString(), payload.payload.imageUrl.ToString(), chat.ToId, "", "image", campaignId: msgData.Id);
                                    break;
                                default:
                                    // Unknown types send nothing and leave only a warning.
                                    Log.Warning(string.Concat("ProcessMessage -> BotpressCloud -> ", payload.type, " not found in case"));
                                    break;
                            }
                        }
                    }
                }
                else
                {

                    // The body may hold two values split by this marker. The first two parts
                    // become the map query, so "1.2[-{=||=}-]3.4" is sent as a maps link with
                    // q=1.2,3.4 and zoom 21.
                    if (detail.Body.Contains("[-{=||=}-]"))
                    {
                        var noteParts = detail.Body.Split("[-{=||=}-]");
                        if (noteParts.Length > 0)
                        {
                            noteTag = $"https://maps.google.com/maps?q={noteParts[0]},{noteParts[1]}&z=21";
                        }
                    }

                    // The report record is added before sending, so it stays even if the send
                    // throws.
                    if (detail.Body != "")
                        lock (ChatM.ListPsnRbtWa) ChatM.ListPsnRbtWa.Add(new ListRabbit
                        {
                            IdTo = chat.ToId,
                            IdFrom = chat.Detail.ProcessBy.ToString(),
                            IdAgent = chat.Detail.Note == null ? "0" : (noteTag != "" ? string.Concat(chat.Detail.Note, "[-{=||=}-]") : chat.Detail.Note),
                            IdPesan = msgData.Id,
                            Pesan = detail.Body == "" ? fileNames.FirstOrDefault() : (noteTag != "" ? noteTag : detail.Body),
                            dariCRM = chat.Source== "OutboxCRM",
                            ExtraJson = detail.ExtraJson
                        });

                    if (fileNames.Count > 0)
                        fileNames.Remove(fileNames.FirstOrDefault());

                    // A location body is sent as its maps link instead of the raw text.
                    if (detail.Body != "")
                        await sendMessage(detail.ProcessBy.ToString(), noteTag != "" ? noteTag : detail.Body, chat.ToId, "", "text", campaignId: msgData.Id, name: msgData.Name);

                    // With the body cleared, the attachment block below runs whenever there is at
                    // least one attachment.
                    detail.Body = "";

                    if (attachments.Count() > 0 && detail.Body == "")
                    {
                        // Non-campaign messages add a single "file" report record for all
                        // attachments, while campaigns add one record per file name.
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
                        foreach (var fileUrl in attachments)
                        {
                            var filename = fileUrl.Filename;

                            var filethumbs = filename.Split('.');
                            if (filethumbs.Length > 0)
                            {
                                var filethumb = filethumbs[filethumbs.Length - 1];
                                // The extension test ignores case, so "PNG" is sent as an image
                                // and "MP4" as a video.
                                if (filethumb.ToLower() == "png" || filethumb.ToLower() == "jpg" || filethumb.ToLower() == "jpeg")
                                {
                                    await sendMessage(detail.ProcessBy.ToString(), filename, chat.ToId, fileUrl.Caption, "image", campaignId: msgData.Id, name:  msgData.Name);
                                }
                                else if (filethumb.ToLower() == "mp4")
                                {
                                    // The video name is the original name cut at the first ".mp4",
                                    // so "clip.mp4" gives "clip".
                                    await sendMessage(detail.ProcessBy.ToString(), fileUrl.Filename, chat.ToId, fileUrl.Caption, "video", fileUrl.Name.Split(string.Concat(".", filethumb))[0], campaignId: msgData.Id, name: msgData.Name);
                                }
                                else if (fileUrl.Name == "[-|<=WhatsApp=>|-]")
                                {
                                    await sendMessage(detail.ProcessBy.ToString(), fileUrl.Filename, chat.ToId, fileUrl.Caption, filethumb, fileUrl.Filename.Split(string.Concat(".", filethumb))[0], campaignId: msgData.Id, name: msgData.Name);
                                }
                                else
                                {
                                    // In other files the extension is passed as the message type,
                                    // along with the original name.
                                    await sendMessage(detail.ProcessBy.ToString(), fileUrl.Filename, chat.ToId, fileUrl.Caption, filethumb, fileUrl.Name, campaignId: msgData.Id, name: msgData.Name);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"ProcessMessage step {step}: {ex.Message}");
            }
        }
    }

}
