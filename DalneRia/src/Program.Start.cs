/*
 * Starts and reconfigures one chat session. Start sets the Serilog logger, wires the outbox and
 * inbox to their send delegates, builds and initializes a chatbot when the account enables it, and
 * then opens the browser. UpdateBot swaps in a new account and either rebuilds the bot or clears
 * it, writing to the same static Bot, SecondaryBot and Inbox.botProcess as Start. The file also
 * declares the message type enums and two batch structs used when collecting JSON arrays.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;
using ChatManagerShared;
using Microsoft.Playwright;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using Serilog.Extensions.Logging;


namespace DalneRia
{
    /// <summary>
    /// Values line up with the MQTT control packet type codes.
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Later members count up from here, so CONNACK is 2, PUBCOMP is 7 and DISCONNECT is 14.
        /// </summary>
        CONNECT = 1,
        CONNACK,
        PUBLISH,
        PUBACK,
        PUBREC,
        PUBREL,
        PUBCOMP,
        SUBSCRIBE = 8,
        SUBACK,
        UNSUBSCRIBE,
        UNSUBACK,
        PINGREQ,
        PINGRESP,
        DISCONNECT
    }

    public enum InboxTypeEnum
    {
        Text = 1,
        Audio,
        Image,
        Video,
        File,
        Sap,
        Sticker,
        /// <summary>
        /// Sticker is 7, so this explicit value leaves 8 unused, and Order becomes 10.
        /// </summary>
        Location = 9,
        Order,
        Catalog,
        Contact,
        Contact_Multi,
        Interactive_Order,
        Polling,
        UnSupport,
        LimitStorage,
        LimitChannel,
        InteractiveList,
        InteractiveListReply,
        InteractiveBtn,
        InteractiveBtnReply,
        EditedMessage,
        Post,
        Profile,
        StickerNotFound
    }

    public partial class Program
    {
        /// <summary>
        /// Any exception is caught and logged here and not rethrown, so a failure in one step skips
        /// the remaining steps, including InitBrowser.
        /// </summary>
        async static Task Start()
        {
            int step = 0;
            try
            {
                // The logger is set first so that every later Log call in this session goes to the
                // agent for this account.
                Log.Logger = ChatM.GetSerilogsAgent("Lazada", Account.Name);

                // The interval bounds from the session are passed to the outbox constructor.
                Outbox = new LazadaOutbox(Session.IntervalMin, Session.IntervalMax);
                Outbox.sendMessage = sendMessage;

                Inbox = new AxInbox(Account);
                Inbox.sendMessage = sendMessageAxInbox;

                Log.Debug("|=======================|");
                Log.Debug("|   CHAT Lazada.Com  |");
                Log.Debug("|=======================|");

                // activate chatbot
                if (Account.BotActive == 1)
                {
                    Log.Debug("Init bot...");
                    Bot = new Chatbot(
                        Account.BotName,
                        Account.BotEngine,
                        Account.BotEndpoint,
                        Account.BotChannel,
                        Account.BotUsername,
                        Account.BotPassword,
                        Account.BotOptions,
                        Account.Channel
                    );

                    // BotInit reports failure through IsError and ErrMsg, and the bot is wired
                    // into the inbox before that result is checked, so it stays wired even when
                    // initialization fails.
                    RsApi<object> resp = await Bot.BotInit();
                    SecondaryBot = Bot;
                    // The inbox calls the bot through this delegate, and it is null when no bot is
                    // active.
                    Inbox.botProcess = SecondaryBot.BotProcess;
                    if (resp.IsError)
                        Log.Error("{0}", resp.ErrMsg);
                    else
                        Log.Debug("{0}", resp.Output);
                }

                // init browser
                await InitBrowser();
            }
            catch (Exception e)
            {
                Log.Error($"Start step {step}: {e.Message}");
            }

        }

        /// <summary>
        /// Because this is async void, callers cannot await it or see its exceptions, and every
        /// error ends in the log below.
        /// </summary>
        private async static void UpdateBot(Account account)
        {

            int step = 0;
            try
            {
                // The new account is stored before BotActive is read, so that flag and the bot
                // settings both come from the new account.
                Account = account;
                step = 1;

                if (Account.BotActive == 1)
                {
                    Log.Debug("Init bot...", account.Name);
                    Bot = new Chatbot(
                        account.BotName,
                        account.BotEngine,
                        account.BotEndpoint,
                        account.BotChannel,
                        account.BotUsername,
                        account.BotPassword,
                        account.BotOptions,
                        account.Channel
                    );

                    RsApi<object> resp = await Bot.BotInit();
                    SecondaryBot = Bot;
                    Inbox.botProcess = SecondaryBot.BotProcess;
                    if (resp.IsError)
                        Log.Error("{0}", resp.ErrMsg);
                    else
                        Log.Debug("{0}", resp.Output);
                }
                else
                {
                    // All three references are cleared together so the inbox no longer calls into
                    // the previous bot.
                    Bot = null;
                    SecondaryBot = null;
                    Inbox.botProcess = null;
                    Log.Debug("Successfully deactivated bot");
                }


            }
            catch (Exception e)
            {
                Log.Error($"UpdateBot step {step}: {e.Message}");
            }


        }

        /// <summary>
        /// What CollectContactArrays and CollectMessageArrays search for and collect, passed by ref
        /// through their recursion.
        /// </summary>
        private struct ContactBatch
        {
            /// <summary>
            /// The value being searched for during the recursion.
            /// </summary>
            public string target;
            /// <summary>
            /// The arrays that match, added as they are found.
            /// </summary>
            public List<JArray> contactArray;
        }

        private struct MessageBatch
        {
            /// <summary>
            /// The values to search for. Unlike ContactBatch, this holds several values.
            /// </summary>
            public List<string> target;
            /// <summary>
            /// The arrays that were found, stored by string key.
            /// </summary>
            public Dictionary<string, JArray> msgList;
        }
    }
}
