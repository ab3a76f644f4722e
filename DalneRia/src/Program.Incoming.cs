/*
 * Handles incoming WebSocket frames by decoding binary frames into MQTT messages and acting only
 * on PUBLISH messages. Each PUBLISH payload is JSON nested inside JSON. Its "step" array feeds
 * FindContact, which adds contacts not already in ListContact, and GetMessage, which builds one
 * inbox message. Messages sent by the account are matched against pending entries in the shared
 * ChatM.ListPsnRbtWa list before RabbitAccount is called, and other messages go to RabbitContact.
 * Exceptions are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChatManagerShared;
using Microsoft.Playwright;
using Newtonsoft.Json.Linq;
using Serilog;

namespace DalneRia;

public partial class Program
{
    /// <summary>
    /// The method returns void, so callers cannot await it; every failure inside has to be caught
    /// and logged here.
    /// </summary>
    private async void PesanMasuk(IWebSocketFrame message)
    {
        int step = 0;
        try
        {
            // Only binary frames are handled, and a text frame falls through with nothing logged.
            if (message.Binary != null)
            {
                // A null decode result is skipped quietly, so frames the decoder cannot read
                // produce no output.
                DecodeByteMessageResult? obj = MqttMessageDecoder.DecodeByteMessage(message.Binary);

                if (obj != null)
                {
                    // ToList turns Messages into a List so that List.ForEach can run the lambda
                    // once for each decoded item.
                    obj.Messages.ToList().ForEach(async item =>
                    {
                        // Any exception for one item, such as a JSON parse failure, is logged
                        // here, so one bad item does not stop the others.
                        try
                        {
                            // An item with no message type is not switched on; the else branch
                            // logs it at Debug level instead.
                            if (item.MessageType != null)
                            {
                                switch ((MessageType)item.MessageType)
                                {
                                    case MessageType.PUBLISH:
                                        // A missing payload or an empty payloadString skips the
                                        // item with no log entry.
                                        if (item.Payload != null && !string.IsNullOrEmpty(item.Payload.payloadString))
                                        {
                                            // The data is parsed three times: the outer object's
                                            // "payload" value is JSON text, and that object's
                                            // "step" value is the text of a JSON array. For
                                            // example, {"payload":"{\"step\":\"[...]\"}"} reaches
                                            // JArray.Parse with the inner [...] text. An empty
                                            // value at either level stops processing for this
                                            // item.
                                            JObject objPesan = JObject.Parse(item.Payload.payloadString);
                                            string strPayload = GetValueJObject(objPesan, "payload");
                                            if (!string.IsNullOrEmpty(strPayload))
                                            {
                                                JObject objPayload = JObject.Parse(strPayload);
                                                string strStep = GetValueJObject(objPayload, "step");
                                                if (!string.IsNullOrEmpty(strStep))
                                                {
                                                    JArray arrayStep = JArray.Parse(strStep);

                                                    // Contacts are taken from the same step array before
                                                    // the message is built, so they are stored even when
                                                    // GetMessage returns null.
                                                    List<LazadaContact> listContact = FindContact(arrayStep);
                                                    listContact.ToList().ForEach(itemcontact =>
                                                    {
                                                        // Ids are checked and added one at a time, so a
                                                        // contact repeated in this batch is also skipped
                                                        // after its first copy has been added. For example,
                                                        // ids [5, 5] add one contact.
                                                        if (!ListContact.Exists(x => x.Id == itemcontact.Id))
                                                        {
                                                            ListContact.Add(itemcontact);
                                                        }
                                                    });

                                                    // A null result means no message is forwarded for
                                                    // this step array.
                                                    LazadaInbox? message = await GetMessage(arrayStep);
                                                    if (message != null)
                                                    {
                                                        // FromMe marks a message sent by the account itself;
                                                        // those are paired with pending outgoing entries,
                                                        // and all other messages go to RabbitContact.
                                                        if (message.FromMe)
                                                        {
                                                            // A text message matches a pending entry only when
                                                            // the recipient and the exact text are both equal.
                                                            // Because string == compares ordinally, a pending
                                                            // "halo" to recipient A matches "halo" to A but not
                                                            // "Halo".
                                                            if (message.Type == InboxTypeEnum.Text)
                                                            {
                                                                ListRabbit? checkDariInbox;
                                                                // The lookup and the removal run under one lock on
                                                                // the shared list, so other code that changes
                                                                // ListPsnRbtWa needs to lock the same object to keep
                                                                // them consistent.
                                                                lock (ChatManagerShared.ChatM.ListPsnRbtWa)
                                                                {
                                                                    checkDariInbox = ChatManagerShared.ChatM.ListPsnRbtWa.FirstOrDefault(x => x.IdTo == message.IdTo && x.Pesan == message.Text);
                                                                    // The entry is removed by IdPesan under the same lock
                                                                    // as the match and before publishing, so a later or
                                                                    // concurrent echo of the same message cannot match
                                                                    // it again. Every entry sharing that IdPesan is
                                                                    // removed.
                                                                    if (checkDariInbox != null)
                                                                        ChatManagerShared.ChatM.ListPsnRbtWa.RemoveAll(x => x.IdPesan == checkDariInbox.IdPesan);
                                                                }
                                                                // With a match, the pending entry's agent id and
                                                                // message id are passed on with the flag set to
                                                                // true. Without one, "0", 0 and false go in their
                                                                // place.
                                                                if (checkDariInbox != null)
                                                                {
                                                                    await RabbitAccount(message, checkDariInbox.IdAgent, checkDariInbox.IdPesan, true);
                                                                }
                                                                else
                                                                {
                                                                    await RabbitAccount(message, "0", 0, false);
                                                                }
                                                            }
                                                            else if (message.Type == InboxTypeEnum.Image)
                                                            {
                                                                // Images are matched on the recipient and the
                                                                // literal text "file", not on content. If two files
                                                                // are pending for the same recipient, FirstOrDefault
                                                                // takes whichever comes first in list order.
                                                                ListRabbit? checkDariInbox;
                                                                lock (ChatManagerShared.ChatM.ListPsnRbtWa)
                                                                {
                                                                    checkDariInbox = ChatManagerShared.ChatM.ListPsnRbtWa.FirstOrDefault(x => x.IdTo == message.IdTo && x.Pesan == "file");
                                                                    if (checkDariInbox != null)
                                                                        ChatManagerShared.ChatM.ListPsnRbtWa.RemoveAll(x => x.IdPesan == checkDariInbox.IdPesan);
                                                                }
                                                                // This matched/unmatched split is the same one used
                                                                // for text messages.
                                                                if (checkDariInbox != null)
                                                                {
                                                                    await RabbitAccount(message, checkDariInbox.IdAgent, checkDariInbox.IdPesan, true);
                                                                }
                                                                else
                                                                {
                                                                    await RabbitAccount(message, "0", 0, false);
                                                                }
                                                            }
                                                            else if (message.Type == InboxTypeEnum.Video)
                                                            {
                                                                // Video uses the same "file" rule as images, so an
                                                                // image echo and a video echo can each take a
                                                                // pending file entry queued for the same recipient.
                                                                ListRabbit? checkDariInbox;
                                                                lock (ChatManagerShared.ChatM.ListPsnRbtWa)
                                                                {
                                                                    checkDariInbox = ChatManagerShared.ChatM.ListPsnRbtWa.FirstOrDefault(x => x.IdTo == message.IdTo && x.Pesan == "file");
                                                                    if (checkDariInbox != null)
                                                                        ChatManagerShared.ChatM.ListPsnRbtWa.RemoveAll(x => x.IdPesan == checkDariInbox.IdPesan);
                                                                }
                                                                // The arguments follow the same pattern as the text
                                                                // and image branches.
                                                                if (checkDariInbox != null)
                                                                {
                                                                    await RabbitAccount(message, checkDariInbox.IdAgent, checkDariInbox.IdPesan, true);
                                                                }
                                                                else
                                                                {
                                                                    await RabbitAccount(message, "0", 0, false);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Sent messages of any other type skip the
                                                                // pending-list lookup and leave its entries in
                                                                // place.
                                                                await RabbitAccount(message, "0", 0, false);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Messages from the other party never touch the
                                                            // pending list.
                                                            await RabbitContact(message);
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    // Apart from PUBLISH, the MQTT packet types carry no chat data
                                    // here, so each one is ignored.
                                    case MessageType.CONNECT:
                                        break;
                                    case MessageType.CONNACK:
                                        break;
                                    case MessageType.PUBACK:
                                        break;
                                    case MessageType.PUBREC:
                                        break;
                                    case MessageType.PUBREL:
                                        break;
                                    case MessageType.PUBCOMP:
                                        break;
                                    case MessageType.SUBSCRIBE:
                                        break;
                                    case MessageType.SUBACK:
                                        break;
                                    case MessageType.UNSUBSCRIBE:
                                        break;
                                    case MessageType.UNSUBACK:
                                        break;
                                    case MessageType.PINGREQ:
                                        break;
                                    case MessageType.PINGRESP:
                                        break;
                                    case MessageType.DISCONNECT:
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else
                            {
                                // The item is logged through its ToString form, which shows only
                                // what that type chooses to print.
                                Log.Debug("PesanMasuk: {0}", item);
                            }

                        }
                        catch (Exception ex)
                        {
                            // Only the exception message is logged, without the stack trace, and
                            // the failing item's content is not recorded.
                            Log.Error($"PesanMasuk step {step}: {ex.Message}");
                        }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // step is never changed from 0, so this log always shows step 0.
            Log.Error($"PesanMasuk step {step}: {ex.Message}");
        }
    }
}
