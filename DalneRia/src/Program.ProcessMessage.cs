/*
 * Turns one queued outbound chat message into sends and tracking records, choosing the path by
 * msg.Source. "Campaign" messages are handed to Outbox as one batch with the body and attachment
 * URLs. "BotpressCloud" messages carry bot webhook JSON in data.Body, and each payload type
 * becomes at most one sendMessage call. Any other source sends the text body (or a maps link) and
 * then each attachment separately, picking the media type from the file extension. Tracking
 * records go into the shared ChatM.ListPsnRbtWa under its lock, and the step counter tells the
 * error log how far processing got.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DalneRia
{
    public partial class Program
    {
        /// <summary>
        /// Returns nothing to the caller. Any exception is caught and logged with the current step,
        /// so a failed message is not rethrown and the caller cannot tell it from a successful one.
        /// </summary>
        static async Task ProcessMessage(RabbitMsg msg)
        {
            // Set to 3, 5, 6, 7, 8 and 13 as the stages begin, so a logged "step 8" means the
            // failure came after the attachments were parsed, while sources were being handled.
            int step = 0;

            try
            {
                step = 3;
                var data = msg.Data;
                var detail = msg.Detail;

                step = 5;
                // The body, the single recipient and the file list are shaped as lists because
                // Outbox.AddMessage takes them that way. The other branches read only files from
                // them.
                var message = new List<string>() { detail.Body };
                var dest = new List<IdNama>() { new IdNama(msg.ToId, msg.ToName) };
                var files = new List<ObsalinFile>();

                // Stays empty unless a non-campaign body holds the coordinate separator, and later
                // choices test it against "".
                var mapsUrl = "";

                step = 6;
                // Holds one display name per attachment, in the same order as files, and is used
                // for the campaign tracking records.
                var sentAtt = new List<string>();

                // With no Attachment JSON, files and sentAtt stay empty, and each branch then
                // handles only the body.
                if (!String.IsNullOrEmpty(data.Attachment))
                {
                    step = 7;

                    var att = JsonConvert.DeserializeObject<UploadFile[]>(data.Attachment);

                    foreach (var a in att)
                    {
                        // The caption is always empty. When OriginalName is null or empty, the
                        // name falls back to the fixed marker string, which the file-sending loop
                        // below tests for.
                        files.Add(new ObsalinFile()
                        {
                            Filename = $"{ChatM.Cfg.BaseUrl}file/{a.Filename}",
                            Caption = "",
                            Name = (a.OriginalName != null && a.OriginalName != "") ? a.OriginalName : "[-|<=WhatsApp=>|-]",
                        });

                        // Uses the same name-or-marker rule as Name above, so each entry matches
                        // the ObsalinFile added in this pass.
                        sentAtt.Add((a.OriginalName != null && a.OriginalName != "") ? a.OriginalName : "[-|<=WhatsApp=>|-]");
                    }

                }

                step = 8;
                // The source string picks one of three paths. Only the last one sends directly per
                // message and file, and only the last one can record dariCRM as true.
                if (msg.Source == "Campaign")
                {
                    // Campaign messages are not sent here. Body, recipient and file URLs are
                    // queued in one call, tagged with the campaign id, the detail id and the
                    // processing user.
                    Outbox.AddMessage(dest, message, files, false, data.Id, detail.Id, detail.ProcessBy);

                    // One tracking record is written for the body, plus one per attachment name
                    // below, all sharing IdPesan = data.Id. Every use of the list takes its lock,
                    // since PesanMasuk matches and removes records on another thread.
                    lock (ChatM.ListPsnRbtWa) ChatM.ListPsnRbtWa.Add(new ListRabbit()
                    {
                        IdTo = msg.ToId,
                        IdFrom = msg.Detail.ProcessBy.ToString(),
                        IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                        IdPesan = data.Id,
                        Pesan = detail.Body,
                        dariCRM = msg.Source == "OutboxCRM" ? true : false,
                    });

                    // Each attachment gets its own record, with its display name as Pesan, so
                    // replies can be matched against attachment names as well as against the body
                    // text.
                    if (sentAtt.Count() > 0)
                    {
                        foreach(var a in sentAtt)
                        {
                            lock (ChatM.ListPsnRbtWa) ChatM.ListPsnRbtWa.Add(new ListRabbit()
                            {
                                IdTo = msg.ToId,
                                IdFrom = msg.Detail.ProcessBy.ToString(),
                                IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                                IdPesan = data.Id,
                                Pesan = a,
                                dariCRM = msg.Source == "OutboxCRM" ? true : false,
                            });
                        }
                    }
                }
                else if (msg.Source == "BotpressCloud")
                {
                    // The bot reply arrives as JSON in data.Body. A null result or a missing
                    // payload falls through with nothing sent and nothing logged.
                    var botRes = JsonConvert.DeserializeObject<ChatM.BotCloudWebhook>(data.Body);

                    if (botRes != null)
                    {
                        if (botRes.payload != null)
                        {
                            // Each text-style reply below is prefixed with acc.BotName and ": ",
                            // while media replies send only the URL.
                            var acc = Account;

                            // Every case sends at most one message. Each checks only the payload
                            // fields it needs, and a missing field skips the send without a
                            // warning.
                            switch (botRes.type)
                            {
                                case "image":
                                    if (botRes.payload.imageUrl != null)
                                    {
                                        await sendMessage(
                                            detail.ProcessBy.ToString(),
                                            botRes.payload.imageUrl.ToString(),
                                            msg.ToId,
                                            "",
                                            "image",
                                            campaignId: data.Id
                                        );
                                    }
                                    break;

                                case "audio":
                                    if (botRes.payload.audioUrl != null)
                                    {
                                        // The original URL is both sent and parsed. Uri parsing
                                        // throws on a relative or malformed URL, which ends
                                        // processing through the catch.
                                        string realUrl = botRes.payload.audioUrl.ToString();

                                        // The audio type is whatever follows the last dot of the
                                        // URL's file name. "x.ogg?v=1" yields "ogg", and a name
                                        // with no dot is passed in whole.
                                        var ext = Path.GetFileName(new Uri(realUrl).AbsolutePath).Split('.');
                                        string ex = ext[ext.Length - 1];

                                        await sendMessage(
                                            detail.ProcessBy.ToString(),
                                            botRes.payload.audioUrl.ToString(),
                                            msg.ToId,
                                            "",
                                            ex,
                                            campaignId: data.Id
                                        );
                                    }
                                    break;

                                case "video":
                                    if (botRes.payload.videoUrl != null)
                                    {
                                        await sendMessage(
                                            detail.ProcessBy.ToString(),
                                            botRes.payload.videoUrl.ToString(),
                                            msg.ToId,
                                            "",
                                            "video",
                                            campaignId: data.Id
                                        );
                                    }
                                    break;

                                case "file":
                                    if (botRes.payload.fileUrl != null && botRes.payload.title != null)
                                    {
                                        string fileName = botRes.payload.title.ToString();

                                        // The file type is the text after the last dot of the
                                        // title. "report.final.pdf" gives "pdf", and a title with
                                        // no dot is used whole as its type.
                                        var ext = fileName.Split('.');
                                        string ex = ext[ext.Length - 1];

                                        // The name passed is the title up to the first ".pdf" (or
                                        // ".ext"), so "report.final.pdf" is sent with the name
                                        // "report.final".
                                        await sendMessage(
                                            detail.ProcessBy.ToString(),
                                            botRes.payload.fileUrl.ToString(),
                                            msg.ToId,
                                            "",
                                            ex,
                                            fileName.Split($".{ex}")[0],
                                            campaignId: data.Id
                                        );
                                    }
                                    break;

                                case "carousel":
                                    if (botRes.payload.items != null)
                                    {
                                        // Cards are joined with a blank line between them. Two
                                        // items give "- T1\nS1\nU1\n\n- T2\nS2\nU2\n"; a missing field
                                        // leaves its line empty. An empty item list leaves cards
                                        // empty and nothing is sent.
                                        string cards = "";
                                        string card = "";

                                        foreach (var it in botRes.payload.items)
                                        {
                                            // Null-conditional calls turn a missing title,
                                            // subtitle or image URL into an empty line rather than
                                            // an exception.
                                            card = "- " + it.title?.ToString() + "\n" + it.subtitle?.ToString() + "\n" + it.imageUrl?.ToString() + "\n";
                                            cards += cards == "" ? card : "\n" + card;
                                        }

                                        if (cards != "")
                                        {
                                            // Carousels are sent as a single text message, with
                                            // the bot name on its own line above the cards.
                                            await sendMessage(
                                                detail.ProcessBy.ToString(),
                                                $"{acc.BotName}: \n{cards}",
                                                msg.ToId,
                                                "",
                                                "text",
                                                null,
                                                data.Id
                                            );
                                        }
                                    }
                                    break;

                                case "card":
                                    if (botRes.payload.imageUrl != null)
                                    {
                                        await sendMessage(
                                            detail.ProcessBy.ToString(),
                                            botRes.payload.imageUrl.ToString(),
                                            msg.ToId,
                                            "",
                                            "image",
                                            campaignId: data.Id
                                        );
                                    }
                                    break;

                                case "location":
                                    if (botRes.payload.address != null && botRes.payload.latitude != null && botRes.payload.longitude != null)
                                    {
                                        string locUrl = string.Format("https://maps.google.com/maps?q={0},{1}&z=20", botRes.payload.latitude.ToString(), botRes.payload.longitude.ToString());

                                        await sendMessage(
                                            detail.ProcessBy.ToString(),
                                            $"{acc.BotName}: {locUrl}",
                                            msg.ToId,
                                            "",
                                            "text",
                                            null,
                                            data.Id
                                        );
                                    }
                                    break;

                                case "choice":
                                    if (botRes.payload.options != null)
                                    {
                                        string opts = "";
                                        string opt = "";
                                        // Options become a text menu, one entry per option. Two
                                        // options A/1 and B/2 give "- A\n    ketik \"1\"\n- B\n
                                        // ketik \"2\"", which is placed below the prompt text.
                                        foreach (var opc in botRes.payload.options)
                                        {
                                            opt = "- " + opc.label.ToString() + "\n" + $"    ketik \"{opc.value.ToString()}\"";
                                            opts += opts == "" ? opt : "\n" + opt;
                                        }

                                        if (opts != "")
                                        {
                                            await sendMessage(
                                                detail.ProcessBy.ToString(),
                                                acc.BotName + ": " + botRes.payload.text?.ToString() + "\n" + opts,
                                                msg.ToId,
                                                "",
                                                "text",
                                                campaignId: data.Id
                                            );
                                        }
                                    }
                                    break;

                                case "dropdown":
                                    if (botRes.payload.options != null)
                                    {
                                        string opts = "";
                                        string opt = "";
                                        // Dropdowns are rendered exactly like choice, so both look
                                        // the same to the recipient.
                                        foreach (var opc in botRes.payload.options)
                                        {
                                            opt = "- " + opc.label.ToString() + "\n" + $"    ketik \"{opc.value.ToString()}\"";
                                            opts += opts == "" ? opt : "\n" + opt;
                                        }

                                        if (opts != "")
                                        {
                                            await sendMessage(
                                                detail.ProcessBy.ToString(),
                                                acc.BotName + ": " + botRes.payload.text?.ToString() + "\n" + opts,
                                                msg.ToId,
                                                "",
                                                "text",
                                                campaignId: data.Id
                                            );
                                        }
                                    }
                                    break;

                                case "text":
                                    if (botRes.payload != null && botRes.payload.text != null)
                                    {
                                        await sendMessage(
                                            detail.ProcessBy.ToString(),
                                            acc.BotName + ": " + botRes.payload.text.ToString(),
                                            msg.ToId,
                                            "",
                                            "text",
                                            campaignId: data.Id
                                        );
                                    }
                                    break;

                                default:
                                    // Unknown reply types are only logged, and the message is
                                    // dropped without a send.
                                    Log.Warning("ProcessMessage -> BotpressCloud -> " + botRes.type + " not found in case");
                                    break;

                            }
                        }
                    }
                }
                else
                {

                    // A body holding the separator is read as "latitude separator longitude".
                    // "-6.2[-{=||=}-]106.8" becomes a zoom-21 maps link, and that link replaces
                    // the body in both the record and the send.
                    if (detail.Body.Contains("[-{=||=}-]"))
                    {
                        var loc = detail.Body.Split("[-{=||=}-]");
                        if (loc.Length > 0)
                        {
                            mapsUrl = $"https://maps.google.com/maps?q={loc[0]},{loc[1]}&z=21";
                        }
                    }

                    // An empty body writes no text record. When a maps link was built, the marker
                    // is appended to IdAgent (a null Note still gives "0").
                    if (detail.Body != "")
                        lock (ChatM.ListPsnRbtWa) ChatM.ListPsnRbtWa.Add(new ListRabbit()
                        {
                            IdTo = msg.ToId,
                            IdFrom = msg.Detail.ProcessBy.ToString(),
                            IdAgent = msg.Detail.Note == null ? "0" : mapsUrl != "" ? $"{msg.Detail.Note}[-{{=||=}}-]" : msg.Detail.Note,
                            IdPesan = data.Id,
                            Pesan = detail.Body == "" ? sentAtt.FirstOrDefault() : mapsUrl != "" ? mapsUrl : detail.Body,
                            dariCRM = msg.Source == "OutboxCRM" ? true : false,
                        });

                    // Drops the first attachment name. sentAtt is not read again on this path.
                    if (sentAtt.Count() > 0) sentAtt.Remove(sentAtt.FirstOrDefault());

                    if (detail.Body != "")
                    {
                        // The text goes out before any files, so the recipient sees the body or
                        // maps link first. Empty bodies are skipped.
                        await sendMessage(
                            detail.ProcessBy.ToString(),
                            mapsUrl != "" ? mapsUrl : detail.Body,
                            msg.ToId,
                            "",
                            "text",
                            null,
                            data.Id,
                            0,
                            data.Name
                        );
                    }

                    // Clearing Body also changes msg.Detail for anyone holding msg. It also means
                    // the file branch below runs whenever there is at least one file.
                    detail.Body = "";

                    if (files.Count() > 0 && detail.Body == "")
                    {
                        // Only one record with Pesan "file" is written, however many files follow,
                        // in contrast to the per-name records of the campaign path.
                        lock (ChatM.ListPsnRbtWa) ChatM.ListPsnRbtWa.Add(new ListRabbit()
                        {
                            IdTo = msg.ToId,
                            IdFrom = msg.Detail.ProcessBy.ToString(),
                            IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note,
                            IdPesan = data.Id,
                            Pesan = "file",
                            dariCRM = msg.Source == "OutboxCRM" ? true : false,
                        });

                        // Files are sent one after another in the order they appear in the
                        // Attachment JSON, each awaited before the next.
                        step = 13;
                        foreach (var f in files)
                        {
                            // The extension is taken after the last dot of the full file URL, and
                            // the comparison ignores case. "a.b.pdf" gives "pdf". "photo.JPG" is
                            // sent as an image.
                            var ext = f.Filename.Split('.');

                            if (ext.Length > 0)
                            {
                                string ex = ext[ext.Length - 1];

                                // Only png, jpg and jpeg count as images, and only mp4 counts as
                                // video. Every other extension is passed through as the type
                                // itself, for example "pdf" or "docx".
                                if (ex.ToLower() == "png" || ex.ToLower() == "jpg" || ex.ToLower() == "jpeg")
                                {
                                    await sendMessage(
                                        detail.ProcessBy.ToString(),
                                        f.Filename,
                                        msg.ToId,
                                        f.Caption,
                                        "image",
                                        null,
                                        data.Id,
                                        0,
                                        data.Name
                                     );
                                }
                                else if (ex.ToLower() == "mp4")
                                {
                                    // The video name is the original name up to the first ".mp4",
                                    // so "clip.mp4" is sent as "clip".
                                    await sendMessage(
                                        detail.ProcessBy.ToString(),
                                        f.Filename,
                                        msg.ToId,
                                        f.Caption,
                                        "video",
                                        f.Name.Split($".{ex}")[0],
                                        data.Id,
                                        0,
                                        data.Name
                                     );
                                }
                                else
                                {
                                    if (f.Name == "[-|<=WhatsApp=>|-]")
                                    {
                                        await sendMessage(
                                            detail.ProcessBy.ToString(),
                                            f.Filename,
                                            msg.ToId,
                                            f.Caption,
                                            ex,
                                            f.Filename.Split($".{ex}")[0],
                                            data.Id,
                                            0,
                                            data.Name
                                        );
                                    }
                                    else
                                    {
                                        // Files with a real original name pass it whole, extension
                                        // included.
                                        await sendMessage(
                                             detail.ProcessBy.ToString(),
                                            f.Filename,
                                            msg.ToId,
                                            f.Caption,
                                            ex,
                                            f.Name,
                                            data.Id,
                                            0,
                                            data.Name
                                        );
                                    }

                                }
                            }

                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the step and the exception message are logged. The stack trace and the
                // message ids are not logged, and the message is not retried.
                Log.Error($"ProcessMessage step {step}: {ex.Message}");
            }
        }
    }
}
