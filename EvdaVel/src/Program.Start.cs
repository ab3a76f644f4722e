/*
 * Sets up a chat agent for one account: Start points the Serilog logger at the shared agent,
 * builds a LazadaCoId outbox and an AxInbox, and wires each one's sendMessage delegate. If the
 * account's bot is switched on, it also initialises a Chatbot and hands its BotProcess to the
 * inbox, then calls InitBrowser. UpdateBot later swaps in a new Account and either rebuilds the
 * inbox and bot or detaches the bot. Both methods share the static Account, Inbox, Outbox, Bot and
 * SecondaryBot members. Two enums give numeric codes for inbox content kinds and message kinds.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reactive;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;
using System.Timers;
using System.Web;

using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Configuration;
using Microsoft.Playwright;
using MimeTypes;
using Newtonsoft.Json;
using PriorityQueues;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using Serilog.Extensions.Logging;
using Websocket.Client;
using ChatManagerShared;

using Account = ChatManagerShared.Account;
using CVarIn = ChatManagerShared.CVarIn;
using CVarOut = ChatManagerShared.CVarOut;
using ChatM = ChatManagerShared.ChatM;
using Cookie = Microsoft.Playwright.Cookie;
using Session = ChatManagerShared.Session;
using Timer = System.Timers.Timer;
using WaSender = ChatManagerShared.WaSender;

namespace EvdaVel
{
    public partial class Program
    {
        static async Task Start()
        {
            int step = 0;

            try
            {
                // Every Log call below writes through the shared agent's Serilog logger.
                Log.Logger = ChatM.GetSerilogsAgent("LazadaCoId", Account.Name);

                // The outbox is built from the account and the session's IntervalMin and
                // IntervalMax, and nothing else in this file replaces it.
                Outbox = new LazadaCoIdOutbox(Account, Session.IntervalMin, Session.IntervalMax);

                // The outbox and the inbox use separate send handlers: sendMessage here, and
                // sendMessageAxInbox for the inbox.
                Outbox.sendMessage = sendMessage;

                Inbox = new AxInbox(Account);
                Inbox.sendMessage = sendMessageAxInbox;

                Log.Debug("|=======================|");
                Log.Debug("|   CHAT LazadaCoId.Com  |");
                Log.Debug("|=======================|");

                // The bot is enabled only when BotActive is exactly 1. Any other value leaves Bot
                // and SecondaryBot untouched and sets no bot handler on the inbox.
                if (Account.BotActive == 1)
                {
                    {
                        Log.Debug("Init bot...");

                        Bot = new Chatbot(
                            Account.BotName, Account.BotEngine, Account.BotEndpoint, Account.BotChannel, Account.BotUsername,
                            Account.BotPassword, Account.BotOptions, Account.Channel
                            );

                        // SecondaryBot is set even when initialisation reports an error, so the
                        // inbox still gets a handler; the error is only logged.
                        var outBotInit = await Bot.BotInit();
                        SecondaryBot = Bot;

                        Inbox.botProcess = SecondaryBot.BotProcess;

                        if (outBotInit.IsError) Log.Error("{0}", outBotInit.ErrMsg);
                        else Log.Debug("{0}", outBotInit.Output);
                    }
                }


                // InitBrowser runs only after the logger, outbox, inbox and optional bot are in
                // place. Any exception it throws lands in the catch below.
                await InitBrowser();
            } catch(Exception ex)
            {
                // The exception is logged by message only and swallowed, so Start still completes
                // normally and its caller never sees the failure.
                Log.Error($"Start step {step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it or observe its errors, and the catch
        /// below is the only handling. Account is replaced before anything else, so the new account
        /// stays even when bot initialisation fails.
        /// </summary>
        static async void UpdateBot(Account account)
        {
            int step = 0;

            try
            {
                Account = account;
                step = 1;

                if (Account.BotActive == 1)
                {
                    Log.Debug("Init bot...", account.Name);

                    // When the bot is active, a fresh inbox is built for the new account,
                    // replacing the previous one and its handlers. This is why both delegates are
                    // set again.
                    Inbox = new AxInbox(account);
                    Inbox.sendMessage = sendMessageAxInbox;

                    Bot = new Chatbot(
                            account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel, account.BotUsername,
                            account.BotPassword, account.BotOptions, account.Channel
                            );

                    var outBotInit = await Bot.BotInit();
                    SecondaryBot = Bot;

                    Inbox.botProcess = SecondaryBot.BotProcess;

                    if (outBotInit.IsError) Log.Error("{0}", outBotInit.ErrMsg);
                    else Log.Debug("{0}", outBotInit.Output);
                }
                else
                {
                    // When the bot is switched off, the inbox is kept and its bot handler is
                    // cleared with the bot references, so the old bot no longer answers.
                    Bot = null;
                    SecondaryBot = null;
                    // This branch reuses the existing Inbox, so Start or an earlier active update
                    // must already have created it.
                    Inbox.botProcess = null;
                    Log.Debug("Successfully deactivated bot");
                }

            }
            catch (Exception ex)
            {
                Log.Error($"UpdateBot step {step}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Numeric codes for kinds of inbox content. Value 8 has no name, so casting 8 to this type
    /// gives an unnamed value.
    /// </summary>
    public enum InboxTypeEnum
    {
        Text = 1,
        Audio = 2,
        Image = 3,
        Video = 4,
        File = 5,
        Sap = 6,
        Sticker = 7,
        Location = 9,
        Order = 10,
        Catalog = 11,
        Contact = 12,
        Contact_Multi = 13,
        Interactive_Order = 14,
        Polling = 15,
        UnSupport = 16,
        LimitStorage = 17,
        LimitChannel = 18,
        InteractiveList = 19,
        InteractiveListReply = 20,
        InteractiveBtn = 21,
        InteractiveBtnReply = 22,
        EditedMessage = 23,
        Post = 24,
        Profile = 25,
        StickerNotFound = 26
    }

    /// <summary>
    /// Values 5 to 7 have no names, so casting those numbers gives unnamed members.
    /// </summary>
    public enum MessageType
    {
        CONNECT = 1,
        CONNACK = 2,
        PUBLISH = 3,
        PUBACK = 4,
        SUBSCRIBE = 8,
        SUBACK = 9,
        UNSUBSCRIBE = 10,
        UNSUBACK = 11,
        PINGREQ = 12,
        PINGRESP = 13,
        DISCONNECT = 14
    }
}
