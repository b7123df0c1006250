/*
 * Starts the Telegram chat process: it sets up logging, writes the session to a JSON file when the
 * checked file is absent, builds the outbox and inbox with their send delegates, optionally
 * initialises a chatbot, then starts login and the websocket agent in the background and starts
 * the send timer. A step counter records progress so an error log names the stage reached.
 * UpdateBot swaps in a new account and then rebuilds or removes the bot the inbox uses.
 */
using System;
using System.Diagnostics;
using System.IO;

using ChatManagerShared;
using TL;

using Newtonsoft.Json;
using Serilog;
using System.Threading.Tasks;

namespace ObveTra
{
    public partial class Program
    {
        public static async Task Start()
        {
            // step is raised after each stage so the catch can report how far Start got; for
            // example "Start step 2" means the outbox and inbox were built but the bot setup or a
            // later stage failed.
            int step = 0;
            try
            {
                Log.Logger = ChatManagerShared.ChatM.GetSerilogsAgent("Telegram", Account.Name);
                step = 1;
                // WTelegram library output goes only to the debug listener, not to Serilog.
                WTelegram.Helpers.Log = (l, s) => { Debug.WriteLine(s); };

                var ses = ($"{ChatManagerShared.ChatM.PathSessions}Chat{Program.Account.Code}-{Program.Account.Id}.json");
                var SessionExists = File.Exists(ses);
                // The session is written only when the checked path is absent; a failed write is
                // logged and startup continues.
                if (!SessionExists)
                {
                    try
                    {
                        File.WriteAllText($"{ChatManagerShared.ChatM.PathSessions}ChatTelegram-{Program.Account.Id}.json", JsonConvert.SerializeObject(Session));
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error("Error save session to json file, {0}", ex.Message);
                    }
                }
                // Min and Max are nullable, and .Value throws if either is unset, which the outer
                // catch reports as step 1.
                Outbox = new TelegramOutbox(Account, Account.Min.Value, Account.Max.Value);
                Outbox.sendMessageBase = sendMessageBase;
                Inbox = new AxInbox(Account);
                Inbox.sendMessage = sendMessage;
                Inbox.rabbitAccountBOT = RabbitAccountBOT;
                step = 2;

                Serilog.Log.Debug("|=======================|");
                Serilog.Log.Debug("|     CHAT TELEGRAM     |");
                Serilog.Log.Debug("|=======================|");

                if (Account.BotActive == 1)
                {
                    Serilog.Log.Debug($"Init bot...");
                    Bot = new ChatManagerShared.Chatbot(Account.BotName, Account.BotEngine, Account.BotEndpoint, Account.BotChannel, Account.BotUsername, Account.BotPassword, Account.BotOptions, Account.Channel);
                    var Output = await Bot.BotInit();
                    // The inbox hands work to the bot through this delegate, and it is set even
                    // when BotInit returns an error.
                    Inbox.botProcess = new ChatManagerShared.AxInbox.BotProcess(Bot.BotProcess);
                    if (Output.IsError) Log.Error("{0}", Output.ErrMsg); else Log.Debug("{0}", Output.Output);
                }

                step = 3;
                // Login and the websocket agent run fire-and-forget, so their exceptions are not
                // caught here.
                _ = Task.Run(() => Login());
                _ = Task.Run(() => StartWebsocketAgent(0));
                // The handler is attached only while the timer is stopped, so a running timer is
                // not subscribed twice.
                if (!SendTimer.Enabled)
                {
                    SendTimer.Elapsed += OnTimerSendMessage;
                    SendTimer.Start();
                }
                step = 4;
                // Waits at most 10 seconds for ExitEvent, then Start returns.
                ExitEvent.WaitOne(10000);
            } catch (Exception ex)
            {
                Serilog.Log.Error($"Start step {step}: {ex.Message}");
            }
        }
        /// <summary>
        /// Because this is async void, callers cannot await it, and failures are only logged below.
        /// </summary>
        public static async void UpdateBot(ChatManagerShared.Account account)
        {
            int step = 0;
            try
            {
                Account = account;
                step = 1;
                if (Account.BotActive == 1)
                {
                    Serilog.Log.Debug($"Init bot...");
                    Bot = new ChatManagerShared.Chatbot(account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel, account.BotUsername, account.BotPassword, account.BotOptions, account.Channel);
                    var Output = await Bot.BotInit();
                    Inbox.botProcess = new ChatManagerShared.AxInbox.BotProcess(Bot.BotProcess);
                    if (Output.IsError) Serilog.Log.Error("{0}", Output.ErrMsg); else Serilog.Log.Debug("{0}", Output.Output);
                } else
                {
                    // Clearing both leaves the inbox with no bot delegate.
                    Bot = null;
                    Inbox.botProcess = null;
                    Serilog.Log.Debug("Successfully deactivated bot", account.Name);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error($"UpdateBot step {step}: {ex.Message}");
            }
        }
    }
}
