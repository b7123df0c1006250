/*
 * Runs a Telegram user client through WTelegram next to a websocket link to a chat server, and
 * sends text, media, files and locations to Telegram peers. Shared state lives in static fields:
 * the WTelegram client, the user and chat caches, settings, the stop and connect flags, and a
 * queue of pending campaign messages. Login builds the client from a config callback and a session
 * file, logs in, then loads chats, while StartWebsocketAgent registers this process as an agent
 * and answers server frames. Campaign sends are queued by sendMessage and drained one per tick by
 * OnTimerSendMessage into sendMessageBase. Stop disposes the client and sets IsStopped, which
 * makes SendText, SendLocation and sendMessageBase return early.
 */
using Websocket.Client;
using ChatManagerShared;
using Newtonsoft.Json;
using ObveTra;
using WTelegram;
using TL;
using static ChatManagerShared.ChatM.ChatAgent;
using System.Runtime.InteropServices;
using static ChatManagerShared.AxMessage;
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using Application = System.Windows.Forms.Application;

namespace ObveTra;

public partial class Program
{
    /// <summary>
    /// Websocket to the chat server's /agent endpoint. StartWebsocketAgent creates it, Stop and the
    /// reconnection handler may close it, and MsgWebsocketAgent needs it running to answer frames.
    /// </summary>
    public static WebsocketClient clientAgent;

    public static ChatManagerShared.Account Account;
    public static TelegramOutbox Outbox;
    public static Chatbot Bot;
    public static AxInbox Inbox;
    public static TaskCompletionSource<string> tcs;
    public static bool isVerif;
    public int ToolId;
    public static ChatSessions Session;
    public static TelegramSession TeleSession;
    public static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);

    public static List<ListRabbit> ListPsnRbt = new List<ListRabbit>();
    /// <summary>
    /// Maps an original file name to the media string of the last successful send with that name.
    /// sendMessageBase overwrites an existing entry, so the latest send wins.
    /// </summary>
    public static IDictionary<string, string> LstFiles = new Dictionary<string, string>();
    public static readonly System.Threading.ManualResetEventSlim _codeReady;
    public static WTelegram.Client _client;
    public static TL.User _user;
    public byte[] _sessionData;
    public bool _sessionAdaPerubahan;
    /// <summary>
    /// Login replaces both caches with empty dictionaries before logging in. User, Chat, Peer and
    /// the senders read them, so they must exist before any of those run.
    /// </summary>
    public static Dictionary<long, User> Users;
    public static Dictionary<long, ChatBase> Chats;
    public static string _ApiId;
    public static string _ApiHash;
    public static string _VerificationCode;
    /// <summary>
    /// Login assigns the parsed API id to this field.
    /// </summary>
    public static long Id_User;
    public static AppSettings Cfg;
    public static List<NbChat> LstChats;

    /// <summary>
    /// Set by Stop and cleared by UpdateSession before it restarts. While true, SendText,
    /// SendLocation and sendMessageBase return an unsent result without calling Telegram.
    /// </summary>
    public static bool IsStopped;
    public static bool IsConnected;
    public static bool IsDebug;
    /// <summary>
    /// Set to true on every websocket (re)connection and to false on every disconnection.
    /// </summary>
    public static bool IsTelegramReady;
    public static string RootBrowserFolder;
    public static int CountNewMessage;
    /// <summary>
    /// FIFO of anonymous campaign message objects. sendMessage enqueues them and OnTimerSendMessage
    /// removes one per tick, but only while IsConnected is true, so items wait in the queue while
    /// disconnected.
    /// </summary>
    public static Queue<dynamic> LstSendMessage = new Queue<dynamic>();
    public static object LastMessage;

    /// <summary>
    /// Formats a cached user as first name, last name and the peer name in parentheses. An id
    /// missing from the cache gives a placeholder, e.g. 42 gives "User 42". Users must already have
    /// been created by Login.
    /// </summary>
    public static string User(long id) => Users.TryGetValue(id, out var user) ? $"{user.first_name} {user.last_name} ({((TL.IPeerInfo)user).UserOrChat?.Name})" : $"User {id}";
    /// <summary>
    /// Returns the cached chat title, or a placeholder such as "Chat 7" when the id is not cached.
    /// </summary>
    public static string Chat(long id) => Chats.TryGetValue(id, out var chat) ? chat.Title : $"Chat {id}";
    /// <summary>
    /// Dispatches on peer type. User peers go to User by user_id, basic chats and channels go to
    /// Chat by peer.ID, and any other peer gives "Peer {id}".
    /// </summary>
    public static string Peer(TL.Peer peer) => peer is PeerUser u ? User(u.user_id) : peer is PeerChat or PeerChannel ? Chat(peer.ID) : $"Peer {peer.ID}";


    /// <summary>
    /// Sends the "change-status" text only when the agent and its socket exist and the socket is
    /// running. In every other case it does nothing and reports no error.
    /// </summary>
    public static void SendChangeStatus(ObsalinAgent agent)
    {
        if (agent == null)
        {
            return;
        }

        if (agent.socket is null) return;

        if (agent.socket.IsRunning) agent.socket.Send("change-status");
    }


    /// <summary>
    /// A positive port overrides Cfg.ObsalinPort, while zero or a negative value keeps the
    /// configured port. The URL itself comes from a shared constant.
    /// </summary>
    public static async Task StartWebsocketAgent(int port)
    {
        if (port > 0) Cfg.ObsalinPort = port;
        // Local event that the method blocks on after starting. The method's thread stays parked
        // while the subscriptions do the work.
        var exitEvent = new ManualResetEvent(false);
        var url = new Uri($"{HelperShared.URLCHATSERVERREMOTE}/agent");


        clientAgent = new WebsocketClient(url);
        // Websocket.Client reconnects when no message arrives within this window, so a quiet
        // server link is re-established after 30 seconds.
        clientAgent.ReconnectTimeout = TimeSpan.FromSeconds(30);

        // Websocket.Client also raises this on the first connect, with type Initial, so the agent
        // is registered on start as well as on each reconnect.
        clientAgent.ReconnectionHappened.Subscribe(type =>
        {
            Console.WriteLine($"Reconnection happened, type: {type}");
            IsTelegramReady = true;
            ObsalinAgent n = new ObsalinAgent
            {
                key = Account.UserName,
                socketId = HelperShared.HashHMACHex("telegram", "<HMAC_KEY>"),
                name = "Telegram",
                t = type.Type.ToString(),
                socket = clientAgent,
                info = "connected",
            };
            // Removes any entry with the same key before adding, so listAgents holds at most one
            // Telegram agent per account user name.
            if (HelperShared.listAgents.Any(x => x.key == Account.UserName))
                HelperShared.listAgents.Remove(HelperShared.listAgents.First(x => x.key == Account.UserName));

            HelperShared.listAgents.Add(n);
            // Announces the new status over this socket before it may be closed below.
            SendChangeStatus(n);
            // Unless TipeConnect is "Remote" or the two Turl settings are equal, the socket is
            // closed straight after registering. The agent entry still stays in listAgents.
            if (!(Cfg.TipeConnect == "Remote" || Program.Cfg.TurlRemote == Program.Cfg.TurlObsalin))
            {
                if(clientAgent.IsRunning)
                    clientAgent.Stop(WebSocketCloseStatus.EndpointUnavailable, "ByeBye");
            }
        });
        // Marks the first listAgents entry whose key equals HelperShared.ClientId as disconnected
        // and pushes the status over its socket. The loop stops after the first match.
        clientAgent.DisconnectionHappened.Subscribe(info => {
            Console.WriteLine($"Disconnection happened, type: {info.Type}");
            IsTelegramReady = false;
            foreach (var a in HelperShared.listAgents)
            {
                if (a.key == HelperShared.ClientId)
                {
                    a.t = info.Type.ToString();
                    a.info = "disconnected";
                    SendChangeStatus(a);
                    break;
                }
            }
        });

        // Subscribes to incoming frames only after Start completes, so frame handling begins once
        // the socket is open.
        await clientAgent.Start();
        clientAgent.MessageReceived.Subscribe(msg => MsgWebsocketAgent(msg));
        exitEvent.WaitOne();

    }

    /// <summary>
    /// Async void handler: every exception is caught and written to the console, because nothing
    /// awaits this method. Binary and close frames are ignored.
    /// </summary>
    public static async void MsgWebsocketAgent(ResponseMessage msg)
    {
        try
        {
            if (msg.MessageType == WebSocketMessageType.Binary) return;
            if (msg.MessageType == WebSocketMessageType.Close) return;

            // A text frame with null Text is treated as an empty string rather than failing.
            var rawResponse = msg.Text ?? "";
            if (clientAgent == null)
            {
                Console.WriteLine("SEND PONG-AGENT-NOB-NULL");
                return;
            }

            if (!clientAgent.IsRunning)
            {
                Console.WriteLine("SEND PONG-AGENT-NOB-NOT_RUN");
                return;
            }

            // Every text frame is answered with "pong" before any parsing, so keep-alive replies
            // go out even for frames that fail to parse.
            clientAgent.Send("pong");
            // A null result from AxBot.IsValidJson is the case handled as a Reply payload. Any
            // other result drops the frame after the pong.
            var r = AxBot.IsValidJson(rawResponse, rawResponse);
            if (r == null)
            {
                // System.Text.Json matches property names case-sensitively by default, so the
                // payload keys must match Reply's property names exactly.
                var reply = System.Text.Json.JsonSerializer.Deserialize<Reply>(rawResponse);
                AxMessage.SendMessage(reply.account_id, reply.to, reply.message, reply.bubble_chats, true);
            }
        }
        catch (Exception exx)
        {
            await Console.Out.WriteLineAsync($"[MsgWebsocketAgent-Telegram-Err]-{exx.Message}");
            
        }
        
    }

    /// <summary>
    /// Does nothing for a null account, and IsStopped is left unchanged in that case. Disposing and
    /// nulling the client makes Login build a fresh one next time.
    /// </summary>
    public static void Stop(Account account)
    {
        if (account is not null)
        {
            if (_client is not null)
            {
                if (IsDebug) Console.WriteLine("Disposing client");
                _client.Dispose();
                _client = null;
            }

            // With IsReconnect true, the agent websocket stays open so the server link survives a
            // client restart.
            if (account.IsReconnect is false)
            {
                if (Program.clientAgent is not null)
                {
                    if(Program.clientAgent.IsRunning)
                        Program.clientAgent.Stop(System.Net.WebSockets.WebSocketCloseStatus.EndpointUnavailable, "Bye");
                }
            }

            IsStopped = true;
        }
    }

    /// <summary>
    /// Async void: the new session is stored before Stop, and IsStopped is cleared afterwards so
    /// the senders work once Start runs. Exceptions from Start are swallowed.
    /// </summary>
    public static async void UpdateSession(ChatSessions session)
    {
        var result = await AxMessage.UpdateSession(session);
        Session = result;
        Stop(Account);
        Program.IsStopped = false;
        try
        {
            await Program.Start();
        }
        catch
        {

        }
        
    }

    public static async Task Login()
    {
       
        string s;

        // Convert.ToInt32 gives 0 for a null string and throws for text that is not a number or
        // does not fit in an int.
        int api_id = Convert.ToInt32(Program._ApiId);
        Id_User = api_id;
        // Restores a serialized TelegramSession from nb.save when that file exists. Otherwise it
        // builds a fresh session with a random client id and no campaign.
        if (File.Exists("nb.save"))
        {
            s = File.ReadAllText("nb.save");
            TeleSession = JsonConvert.DeserializeObject<TelegramSession>(s);
        }
        else
        {
            TeleSession = new TelegramSession
            {
                ApiId = api_id,
                ClientId = AxUtility.GenerateRandomID(),
                CampaignId = 0,
                CampaignResultId = 0,
                IsReply = false

            };
        }
        // EncryptId names the session file. It stays empty when Session is null, because the file
        // path then comes from the account user name instead.
        string EncryptId = "";
        if (Session != null)
        {
            if (Program.Cfg.IsCryptID == true)
            {
                
                EncryptId = HelperShared.GetEncryptId(Session);
                
                // With IsCryptID on, an empty encrypted id stops the login before any client is
                // built.
                if (string.IsNullOrEmpty(EncryptId))
                {
                    Console.WriteLine("Account ID format was empty");
                    return;
                }
            }
            else
            {
                EncryptId = $"{Session.ChatSessionId}";
            }
        }


        // WTelegram asks this callback for each setting it needs. Returning null for an unknown
        // key lets the library use its own default.
        Func<string, string> config = str =>
        {
            switch (str)
            {
                case "api_id": return Convert.ToString(api_id);
                case "api_hash": return _ApiHash;
                case "phone_number": return Account.PhoneNumber;
                case "verification_code":
                    {
                        // WTelegram calls this only when Telegram asks for a login code, so the
                        // handler can block until the user supplies one.
                        return OnUserAuthHandler("verification_code");
                    }

                // Example: with Session null and UserName "alice" the path is
                // "Session/alice.session". With FolderSess "S" and EncryptId "123" it is
                // "S/NbSes.123.session".
                case "session_pathname": return Session is null ? $"Session/{Account.UserName}.session" : $"{Program.Cfg.FolderSess}/NbSes.{EncryptId}.session";
                default: return null;                  // let WTelegramClient decide the default config
            }
        };

        // The chat list is reset before login so that a failed login leaves an empty list rather
        // than stale chats.
        LstChats = new List<NbChat>();
        // An existing client is disposed and nulled, then Login runs again. The recursive call
        // finds _client null and takes the else branch, so it recurses only once.
        if (_client != null)
        {
            _client.Dispose();
            _client = null;
            await Login();
        }
        else
        {
            if (Session is not null)
            {
                string sesPath = $"{Program.Cfg.FolderSess}/NbSes.{EncryptId}.session";
                // Seeds the session file from stored bytes only when the file is missing, and
                // writes a matching .bak copy. An existing session file is never overwritten here.
                if (!File.Exists(sesPath) && TeleSession.sessionData != null)
                {
                    File.WriteAllBytes($"{Program.Cfg.FolderSess}/NbSes.{EncryptId}.session", TeleSession.sessionData);
                    File.WriteAllBytes($"{Program.Cfg.FolderSess}/NbSes.{EncryptId}.bak", TeleSession.sessionData);
                }
            }
            try
            {
                _client = new WTelegram.Client(config);
                // Rotates the verification code file: an existing .txt becomes .bak and replaces
                // any older .bak. File.Delete does not throw when the .bak is missing.
                if (File.Exists("Log/verificationCode.txt")) { File.Delete("Log/verificationCode.bak"); File.Move("Log/verificationCode.txt", "Log/verificationCode.bak"); }

                // The update handler is attached before login, so updates that arrive during login
                // are delivered too.
                _client.OnUpdate += TeleSession.Client_OnUpdate;


                // Fresh caches are created before login, so lookups made from update handlers find
                // dictionaries rather than null.
                Users = new Dictionary<long, User>();
                Chats = new Dictionary<long, ChatBase>();

                // Uses the config callback, which may trigger the verification_code request, and
                // returns the logged-in user.
                _user = await _client.LoginUserIfNeeded();
                HelperShared.SendMessageToBot("Login to Telegram");

                // A user without a username gets profile names from ClientFirstName split on
                // spaces. "A B C" gives first "A" and last "B", and a single word gives a null
                // last name.
                if (_user.username == null)
                {
                    var jumlah_kata = Account.ClientFirstName.Split(" ").Length;
                    var lst = Account.ClientFirstName.Split(" ");
                    await _client.Account_UpdateProfile(lst[0], jumlah_kata > 1 ? lst[1] : null);
                }
                await Program.GetAllDialog();
                // Registers the client under the account id and sets IsConnected, which lets
                // OnTimerSendMessage start draining the campaign queue.
                clients[Account.Id] = _client;
                Program.IsConnected = true;
                SendLogs("SendStatus-STARTCLIENT");
            }
            catch (Exception ex)
            {
                // Any login failure goes only to the bot message. IsConnected is not set, and
                // _client may still hold the client built above.
                HelperShared.SendMessageToBot(Convert.ToString(WarningText.Perhatian) + "Start " + ex.Message);
            }
        }
    }


    /// <summary>
    /// Polls every 2 seconds and returns null on any pass where the random draw is below 0.5. The
    /// chance of returning on each pass is one half, so about two passes are expected.
    /// </summary>
    public static async Task<object> StartSendingRandom()
    {
        while (true)
        {
            // A new Random is created on every pass.
            if (new Random().NextDouble() < 0.5)
            {
                return null;
            }

            await Task.Delay(TimeSpan.FromSeconds(2));
        }
    }


    /// <summary>
    /// Campaign messages (campaignId &gt; 0) are queued whatever tipe says. Otherwise tipe is
    /// compared in lower case: "img", "file" and "location" pick their senders, and anything else
    /// sends the caption as text.
    /// </summary>
    public static async Task sendMessage(string accountId, string to, object media, string caption, string tipe, string filename, long campaignId, long campaignResultId)
    {

        if (campaignId > 0)
        {
            dynamic x = new
            {
                To = to,
                Content = media,
                OriName = filename,
                CampaignId = campaignId,
                CampaignResultId = campaignResultId,
                IdAlias = to,
                SenderAccountId = Convert.ToInt64(accountId),
                options = new MessageSendOptions
                {
                    MessageId = 0
                },
                Caption = caption
            };
            // Logs the serialized campaign payload before queueing it, so the log entry exists
            // even if the item is never sent.
            string jsonData = JsonConvert.SerializeObject(x);
            SendLogs($"SendCampaign-{jsonData}");
            LstSendMessage.Enqueue(x);

        }
        else
        {
            if (tipe.ToLower() == "img")
            {
                dynamic x = new
                {
                    To = to,
                    Content = media,
                    OriName = filename,
                    CampaignId = campaignId,
                    CampaignResultId = campaignResultId,
                    IdAlias = to,
                    SenderAccountId = Convert.ToInt64(accountId),
                    options = new MessageSendOptions
                    {
                        MessageId = 0
                    },
                    Caption = caption
                };
                // The call binds at run time through dynamic, so the argument types are only
                // checked when it executes.
                await Program.SendMessageMedia(x.To, x.Content, x.OriName, x.options, x.CampaignId, x.CampaignResultId, x.SenderAccountId, x.IdAlias);
            }
            else if (tipe.ToLower() == "file")
            {
                dynamic x = new
                {
                    ToId = to,       
                    media = media,
                    OriName = filename,
                    options = new MessageSendOptions
                    {
                        MessageId = 0
                    },
                    IdAlias = to
                };
                // The file path sends media with its original name. The caption, campaign ids and
                // options are not passed.
                await Program.SendMessageFile(x.ToId, x.media, x.OriName, x.options, x.IdAlias);
            }
            else if (tipe.ToLower() == "location")
            {
                dynamic x = new
                {
                    To = to,
                    msg = media,
                    
                    CampaignId = campaignId,
                    CampaignResultId = campaignResultId,
                    IdAlias = to,
                    SenderAccountId = Convert.ToInt64(accountId),
                    options = new MessageSendOptions
                    {
                        MessageId = 0
                    },
                    Caption = caption
                };

                // For a location the media value is sent as the message text, and the caption is
                // not used.
                await Program.SendLocation(x.To, x.msg, x.CampaignId, x.CampaignResultId, x.SenderAccountId, x.IdAlias);
            }
            else
            {
                dynamic x = new
                {
                    To = to,
                    msg = caption,
                    CampaignId = campaignId,
                    CampaignResultId = campaignResultId,
                    IdAlias = to,
                    SenderAccountId = Convert.ToInt64(accountId)
                };
                // Text sends use the caption as the body, and the media argument is ignored.
                await Program.SendText(x.To, x.msg, x.CampaignId, x.CampaignResultId, x.SenderAccountId, x.IdAlias);
                
            }
        }
    }

    /// <summary>
    /// On success this returns the empty RsApi created at the start. Only the failure branches fill
    /// in its fields.
    /// </summary>
    public static async Task<RsApi<Message>> SendMessageMedia(IdPlus To, dynamic content, string OriName, MessageSendOptions options = null, long CampaigId = 0, long CampaignResultId = 0, long SenderAccountId = 0, string IdAlias = null)
    {
        var rs = new RsApi<Message>();
        var contact_object = default(Debugger);
        string ToId;

        // Uses the alias when PeerId is 0, otherwise the numeric id as text. PeerId 0 with alias
        // "bob" gives "bob", and PeerId 55 gives "55".
        ToId = To.PeerId is 0 ? To.IdAlias : $"{To.PeerId}";
        // Contact details come from GetContactData when IDs are encrypted, otherwise from the
        // Users or Chats cache, and stay null when neither cache holds the id.
        if (Cfg.IsCryptID == true)
        {

            contact_object = GetContactData($"{To.PeerId}");

        }
        else
        {
            Users.TryGetValue(To.PeerId, out var user);
            Chats.TryGetValue(To.PeerId, out var chat);
            contact_object = user != null ? new Debugger { FirstName = user.first_name, LastName = user.last_name, Phone = user.phone, Username = user.username } :
                            chat != null ? new Debugger { ConferenceName = chat.Title } : default;
        }

        try
        {
            await _client.SendMessageAsync(To, content, OriName, options);
        }
        catch (Exception tx)
        {
            // Only an exact "USER_IS_BLOCKED (400)" message counts as blocked here. SendText and
            // SendLocation instead match any message that contains the code.
            if (tx.Message == "USER_IS_BLOCKED (400)")
            {
                if (CampaigId > 0)
                {
                    // Campaign status line in pipe-separated form: config prefix, target, status,
                    // then campaign id, result id and sender, each prefixed with a dash.
                    SendLogs($"{Cfg.SendLogCampaignStatus}|{ToId}|0hasError-blocked|-{CampaigId}|-{CampaignResultId}|-{SenderAccountId}");
                }
                await AxMessage.LogSendMessage(new SendMessLog
                {
                    To = ToId,
                    AgentId = 0,
                    SentSuccess = false,
                    MessageTo = Convert.ToString(content),
                    ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                    AutomatedMessage = false,

                });
                rs = new RsApi<Message>
                {
                    

                    IsSent = false,
                    ReportResult = "hasError-blocked",
                    ToId = contact_object is null ? ToId : contact_object.Phone is null ? ToId : contact_object.Phone,
                    ErrMessage = tx.Message
                };
            }
            else
            {
                // For other errors the contact is looked up again, by IdAlias in encrypted mode or
                // by the numeric PeerId otherwise.
                if (Cfg.IsCryptID == true)
                {
                    contact_object = GetContactData(IdAlias);

                }
                else
                {
                    contact_object = GetContactData(Convert.ToString(To.PeerId));
                }
                // This log call is not awaited, so the result returns without waiting for logging
                // to finish.
                AxMessage.LogSendMessage(new SendMessLog
                {
                    To = contact_object is null ? Convert.ToString(To.PeerId) : contact_object.Phone is null ? Convert.ToString(To.PeerId) : contact_object.Phone,
                    AgentId = 0,
                    SentSuccess = false,
                    MessageTo = Convert.ToString(content),
                    ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                    AutomatedMessage = false,

                });
                rs = new RsApi<Message>
                {
                    

                    IsSent = false,
                    ReportResult = "hasError-SendMessageMedia",
                    ToId = contact_object is null ? ToId : contact_object.Phone is null ? ToId : contact_object.Phone,
                    ErrMessage = tx.Message
                };
            }
        }



        return rs;
    }

    /// <summary>
    /// Sends by string target, not by IdPlus, and ignores options. In the blocked branch
    /// contact_object stays null, so ToId is always the target string there.
    /// </summary>
    public static async Task<RsApi<Message>> SendMessageFile(IdPlus ToId, string media, string OriName, MessageSendOptions options = null, string IdAlias = null)
    {
        var rs = new RsApi<Message>();
        var contact_object = default(Debugger);

        string To = ToId.PeerId is 0 ? ToId.IdAlias : $"{ToId.PeerId}";

        try
        {
            await _client.SendMessageAsync(To, media, OriName);
        }
        catch (Exception tx)
        {
            if (tx.Message == "USER_IS_BLOCKED (400)")
            {

                AxMessage.LogSendMessage(new SendMessLog
                {
                    To = To,
                    AgentId = 0,
                    SentSuccess = false,
                    MessageTo = media,
                    ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                    AutomatedMessage = false,

                });
                rs = new RsApi<Message>
                {
                    

                    IsSent = false,
                    ReportResult = "hasError-blocked",
                    ToId = contact_object is null ? To : contact_object.Phone is null ? To : contact_object.Phone,
                    ErrMessage = tx.Message
                };
            }
            else
            {
                if (Cfg.IsCryptID == true)
                {
                    contact_object = GetContactData(IdAlias);

                }
                else
                {
                    contact_object = GetContactData(Convert.ToString(ToId.PeerId));
                }
                AxMessage.LogSendMessage(new SendMessLog
                {
                    To = contact_object is null ? Convert.ToString(ToId.PeerId) : contact_object.Phone is null ? Convert.ToString(ToId.PeerId) : contact_object.Phone,
                    AgentId = 0,
                    SentSuccess = false,
                    MessageTo = media,
                    ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                    AutomatedMessage = false,

                });
                rs = new RsApi<Message>
                {
                    
                    IsSent = false,
                    ReportResult = "hasError-SendMessageFile",
                    ToId = contact_object is null ? To : contact_object.Phone is null ? To : contact_object.Phone,

                    ErrMessage = tx.Message
                };
            }
        }



        return rs;
    }

    /// <summary>
    /// Returns the empty result straight away while stopped, and also returns it unchanged after a
    /// successful send.
    /// </summary>
    public static async Task<RsApi<Message>> SendText(IdPlus To, string msg, long CampaignId = 0, long CampaignResultId = 0, long SenderAccountId = 0, string IdAlias = null)
    {
        var rs = new RsApi<Message>();

        string ToId;

        ToId = To.PeerId is 0 ? To.IdAlias : $"{To.PeerId}";

        if (IsStopped) return rs;
        try
        {
            await _client.SendMessageAsync(To, msg);
        }
        catch (Exception tx)
        {
            // Both branches classify errors the same way into blocked, not a mutual contact, and
            // other. The encrypted branch also writes a campaign status line for blocked targets.
            if (Cfg.IsCryptID == true)
            {
                // An exception without a message is logged as its full text together with the
                // SendMessLog setting, and the empty result is returned.
                if (tx.Message == null)
                {
                    SendLogs($"{tx}|{Cfg.SendMessLog}");
                    return rs;
                }
                if (tx.Message.Contains("USER_IS_BLOCKED"))
                {
                    if (CampaignId > 0)
                    {
                        SendLogs($"{Cfg.SendLogCampaignStatus}|{ToId}|0hasError-blocked|-{CampaignId}|-{CampaignResultId}|-{SenderAccountId}");
                    }

                    await AxMessage.LogSendMessage(new SendMessLog
                    {
                        To = ToId,
                        AgentId = 0,
                        SentSuccess = false,
                        MessageTo = Convert.ToString(msg),
                        ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                        AutomatedMessage = false,

                    });
                    rs = new RsApi<Message>
                    {
                        

                        IsSent = false,
                        ReportResult = "hasError-blocked",
                        ToId = ToId,
                        ErrMessage = tx.Message
                    };
                }
                else if (tx.Message.Contains("USER_NOT_MUTUAL_CONTACT"))
                {

                    rs.IsSent = false;
                    // Parses the code from the parentheses: "USER_NOT_MUTUAL_CONTACT (400)" splits
                    // to "400)", and removing ")" gives 400. A message without "(" gives 0.
                    rs.ErrCode = tx.Message.Contains("(") ? Convert.ToInt32(tx.Message.Split("(")[1].Replace(")", "")) : 0;
                    rs.ReportResult = "handphone bukan kontak";
                    rs.ErrMessage = tx.Message;

                    // Not-a-contact failures update the new-contact count. ToId is left unset on
                    // this result.
                    await CountNewContact();
                }
                else
                {


                    AxMessage.LogSendMessage(new SendMessLog
                    {
                        To = ToId,
                        AgentId = 0,
                        SentSuccess = false,
                        MessageTo = Convert.ToString(msg),
                        ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                        AutomatedMessage = false,

                    });
                    rs = new RsApi<Message>
                    {
                        
                        IsSent = false,
                        ReportResult = "hasError-SendText",
                        ToId = ToId,
                        ErrMessage = tx.Message
                    };
                }
            }
            else
            {
                // Lookups here convert ToId with Convert.ToInt64, which needs a numeric target.
                Users.TryGetValue(Convert.ToInt64(ToId), out var user);
                Chats.TryGetValue(Convert.ToInt64(ToId), out var chat);

                if (tx.Message == null)
                {
                    SendLogs($"{tx}|{Cfg.SendMessLog}");
                    return rs;
                }
                if (tx.Message.Contains("USER_IS_BLOCKED"))
                {

                    AxMessage.LogSendMessage(new SendMessLog
                    {
                        To = ToId,
                        AgentId = 0,
                        SentSuccess = false,
                        MessageTo = Convert.ToString(msg),
                        ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                        AutomatedMessage = false,

                    });
                    rs = new RsApi<Message>
                    {
                        
                        IsSent = false,
                        ReportResult = "hasError-blocked",
                        ToId = ToId,
                        ErrMessage = tx.Message
                    };
                }
                else if (tx.Message.Contains("USER_NOT_MUTUAL_CONTACT"))
                {

                    rs.IsSent = false;
                    rs.ErrCode = tx.Message.Contains("(") ? Convert.ToInt32(tx.Message.Split("(")[1].Replace(")", "")) : 0;
                    rs.ReportResult = "handphone bukan kontak";
                    rs.ErrMessage = tx.Message;

                    await CountNewContact();
                }
                else
                {


                    AxMessage.LogSendMessage(new SendMessLog
                    {
                        To = ToId,
                        AgentId = 0,
                        SentSuccess = false,
                        MessageTo = Convert.ToString(msg),
                        ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                        AutomatedMessage = false,

                    });
                    rs = new RsApi<Message>
                    {
                        
                        IsSent = false,
                        ReportResult = "hasError-SendText",
                        ToId = ToId,
                        ErrMessage = tx.Message
                    };
                }

            }


        }

        return rs;
    }

    /// <summary>
    /// Delegates the actual send to sendMessageBase, which catches send errors itself. The catch
    /// below only sees exceptions that escape that call, such as those from the campaign log line.
    /// </summary>
    public static async Task<RsApi<Message>> SendLocation(IdPlus To, string msg, long CampaignId = 0, long CampaignResultId = 0, long SenderAccountId = 0, string IdAlias = null)
    {

        var rs = new RsApi<Message>();

        string ToId;

        ToId = To.PeerId is 0 ? To.IdAlias : $"{To.PeerId}";

        var contact_object = default(Debugger);
        if (IsStopped) return rs;
        try
        {
            // The positional null fills urlPath and true fills isLocation. The returned result is
            // used only for the campaign status line.
            var m = await sendMessageBase(To: To, content: msg, OriName: null, options: null, CampaignId: CampaignId, CampaignResultId: CampaignResultId, SenderAccountId: SenderAccountId, null, true);

            if (CampaignId > 0)
            {
                SendLogs($"{Cfg.SendLogCampaignStatus}|{m.ToId}|{m.ReportResult}|-{CampaignId}|-{CampaignResultId}|-{SenderAccountId}");
            }
        }
        catch (Exception tx)
        {

            if (Cfg.IsCryptID == true)
            {
                if (tx.Message == null)
                {
                    SendLogs($"{tx}|{Cfg.SendMessLog}");
                    return rs;
                }
                if (tx.Message.Contains("USER_IS_BLOCKED"))
                {
                    if (CampaignId > 0)
                    {
                        SendLogs($"{Cfg.SendLogCampaignStatus}|{ToId}|0hasError-blocked|-{CampaignId}|-{CampaignResultId}|-{SenderAccountId}");
                    }

                    await AxMessage.LogSendMessage(new SendMessLog
                    {
                        To = ToId,
                        AgentId = 0,
                        SentSuccess = false,
                        MessageTo = Convert.ToString(msg),
                        ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                        AutomatedMessage = false,

                    });
                    rs = new RsApi<Message>
                    {
                        

                        IsSent = false,
                        ReportResult = "hasError-blocked",
                        ToId = ToId,
                        ErrMessage = tx.Message
                    };
                }
                else if (tx.Message.Contains("USER_NOT_MUTUAL_CONTACT"))
                {

                    rs.IsSent = false;
                    rs.ErrCode = tx.Message.Contains("(") ? Convert.ToInt32(tx.Message.Split("(")[1].Replace(")", "")) : 0;
                    rs.ReportResult = "handphone bukan kontak";
                    rs.ErrMessage = tx.Message;

                    await CountNewContact();
                }
                else
                {



                    AxMessage.LogSendMessage(new SendMessLog
                    {
                        To = ToId,
                        AgentId = 0,
                        SentSuccess = false,
                        MessageTo = Convert.ToString(msg),
                        ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                        AutomatedMessage = false,

                    });
                    rs = new RsApi<Message>
                    {

                        IsSent = false,
                        ReportResult = "hasError-SendLocation",
                        ToId = ToId,
                        ErrMessage = tx.Message
                    };
                }
            }
            else
            {
                // Builds contact details from the caches. The result fields below still use ToId
                // rather than the contact's phone.
                Users.TryGetValue(To.PeerId, out var user);
                Chats.TryGetValue(To.PeerId, out var chat);
                contact_object = user != null ? new Debugger { FirstName = user.first_name, LastName = user.last_name, Phone = user.phone, Username = user.username } :
                                chat != null ? new Debugger { ConferenceName = chat.Title } : default;
                if (tx.Message == null)
                {
                    SendLogs($"{tx}|{Cfg.SendMessLog}");
                    return rs;
                }
                if (tx.Message.Contains("USER_IS_BLOCKED"))
                {

                    AxMessage.LogSendMessage(new SendMessLog
                    {
                        To = ToId,
                        AgentId = 0,
                        SentSuccess = false,
                        MessageTo = Convert.ToString(msg),
                        ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                        AutomatedMessage = false,

                    });
                    rs = new RsApi<Message>
                    {

                        IsSent = false,
                        ReportResult = "hasError-blocked",
                        ToId = ToId,
                        ErrMessage = tx.Message
                    };
                }
                else if (tx.Message.Contains("USER_NOT_MUTUAL_CONTACT"))
                {

                    rs.IsSent = false;
                    rs.ErrCode = tx.Message.Contains("(") ? Convert.ToInt32(tx.Message.Split("(")[1].Replace(")", "")) : 0;
                    rs.ReportResult = "handphone bukan kontak";
                    rs.ErrMessage = tx.Message;

                    await CountNewContact();
                }
                else
                {




                    AxMessage.LogSendMessage(new SendMessLog
                    {
                        To = ToId,
                        AgentId = 0,
                        SentSuccess = false,
                        MessageTo = Convert.ToString(msg),
                        ErrMessage = tx.Message is null ? Convert.ToString(tx) : tx.Message,
                        AutomatedMessage = false,

                    });
                    rs = new RsApi<Message>
                    {

                        IsSent = false,
                        ReportResult = "hasError-SendLocation",
                        ToId = ToId,
                        ErrMessage = tx.Message
                    };
                }

            }


        }

        return rs;
    }

    /// <summary>
    /// Fetches the contact ids first, then the full contact records, and rebuilds the shared
    /// CrmLeadPlus list from them. Errors are swallowed, which can leave the list cleared but
    /// empty.
    /// </summary>
    public static async Task GetContactGroup()
    {
        try
        {
            var ls_contact = await _client.Contacts_GetContactIDs();

            var contacts = await _client.Contacts_GetContacts(ls_contact);

            HelperShared.CrmLeadPlus.Clear();
            string Group_Label = "Grab API";
            foreach (var contact in contacts.users.Values)
            {
                // Contacts without a phone are skipped.
                if (!string.IsNullOrEmpty(contact.phone))
                {
                    // Normalizes to exactly one leading plus: "628123" and "+628123" both become
                    // "+628123".
                    string phoneNumber = "+" + contact.phone.TrimStart('+');
                    CrmLeadPlus crmLead = new CrmLeadPlus
                    {
                        FirstName = contact.first_name,
                        LastName = contact.last_name,
                        Phone = phoneNumber,
                        Email = phoneNumber,
                        UserName = contact.username,
                        GroupLabel = Group_Label,
                        IsUpdate = true,
                        IsNew = false
                    };

                    HelperShared.CrmLeadPlus.Add(crmLead);
                }
            }
        }
        catch (Exception ex)
        {

        }

    }

    /// <summary>
    /// Lists all dialogs and numbers them from 0 in the order the API returns them. The result
    /// replaces LstChats, including when it is empty.
    /// </summary>
    public static async Task<List<NbChat>> GetDialogs(object frmCaller = null)
    {

        var dialogs = await _client.Messages_GetAllDialogs();
        int i = 0;
        List<NbChat> chats = dialogs.dialogs.Select(x => new NbChat
        {
            Id = i++,
            IdPeer = x.Peer.ID.ToString(),
            Name = AxUtility.StripTags(x.Peer.UserOrChat?.ToString()),
            Image = "./img/gravatar.png",
            Msg = "",
            ok = true,
            LastMessDate = DateTime.Now,
            LastMess = default
        })
        .OrderByDescending(x => x.LastMessDate)
        .ToList();

        if (chats.Count > 0)
        {
            foreach (var contact in chats)
            {

                ObsalinChat nc = new ObsalinChat();
                // In encrypted mode the chat session number from ProceseChat names the avatar
                // image. Otherwise the running index is replaced by the numeric peer id.
                if (Cfg.IsCryptID == true)
                {
                    contact.IsCrypt = true;

                    TelegramObj tg = new TelegramObj { ChatId = Convert.ToInt64(contact.IdPeer) };
                    nc = await AxMessage.ProceseChat(tg);
                    contact.Img = $"img/{nc.ChatSessionNumber}.png";
                }
                else
                {
                    contact.IsCrypt = false;
                    contact.Id = Convert.ToInt64(contact.IdPeer);
                }
                HelperShared.WriteOnceToLog($"Load dialog {nc.ChatSessionNumber}-{contact.Name}");

            }

            // When no caller is passed, an open form named "Form1" is used. The cast requires it
            // to be a Form1 and to be open.
            frmCaller ??= Application.OpenForms["Form1"];
            ((Form1)frmCaller).SmallLabel("LoadContact: " + chats.Count);

        }
        LstChats = chats;

        return chats;
    }

    /// <summary>
    /// Called during Login. It loads all chats and discards the result.
    /// </summary>
    public static async Task GetAllDialog()
    {
        await _client.Messages_GetAllChats();
    }

    /// <summary>
    /// Caches a remote file under RootBrowserFolder by the last path segment after URLROOT, so
    /// "{root}/Inbox/img/a.png" is stored as "a.png". Url must contain URLROOT followed by a path.
    /// </summary>
    public static string GetLocalFile(string Url, string OriName)
    {
        var Base = HelperShared.URLROOT;
        var parts = Url.Split(Base);
        var segments = parts[1].Split("/");
        var nameFile = segments[segments.Length - 1];

        var file = Path.Combine(RootBrowserFolder, nameFile);
        // An existing file with the same name is returned without downloading, even if it came
        // from a different URL.
        if (File.Exists(file)) return file;
        using var downloader = new WebClient();
        // Downloads synchronously and blocks the caller until the file is written.
        downloader.DownloadFile(Url, file);
        return file;
    }

    /// <summary>
    /// Async void timer handler: it sends at most one queued campaign message per tick, and any
    /// exception is logged rather than rethrown.
    /// </summary>
    public static async void OnTimerSendMessage(System.Object sender, EventArgs e)
    {
        try
        {

            if (LstSendMessage.Count > 0)
            {
                if (IsConnected)
                {
                    HelperShared.WriteOnceToLog("CampaignForwarding");
                    var x = LstSendMessage.Dequeue();
                    // The dequeued item leaves the queue before sending, so a failed send is not
                    // retried. The empty string fills urlPath and false fills isLocation.
                    await Program.sendMessageBase(x.To, x.Content, x.OriName, x.options, x.CampaignId, x.CampaignResultId, x.SenderAccountId, "", false, x.IdAlias);
                }
            }
        }
        catch (Exception Ex)
        {
            HelperShared.WriteOnceToLog($"{Ex.Message}");
        }
    }

    public static async Task<RsApi<Message>> sendMessageBase(IdPlus To, dynamic content, string OriName, MessageSendOptions options = null, long CampaignId = 0, long CampaignResultId = 0, long SenderAccountId = 0, string urlPath = "", bool isLocation = false, string IdAlias = null)
    {
        // While stopped, returns an unsent result without touching the client.
        if (IsStopped) return new RsApi<Message> { IsSent = false };

        var contact_object = default(Debugger);

        string ToId;

        ToId = To.PeerId is 0 ? To.IdAlias : $"{To.PeerId}";

        // A missing options object defaults to MessageId 0.
        options ??= new MessageSendOptions
        {
            MessageId = 0
        };

        dynamic result;
        try
        {
            result = await _client.SendMessageAsync(To, content, OriName, options);
        }
        catch (Exception Ex)
        {
            // Any send failure is logged and reported with ReportResult "hasError-blocked",
            // whatever the error was.
            if (Cfg.IsCryptID == true)
            {
                contact_object = GetContactData($"{To.PeerId}");

            }
            else
            {
                Users.TryGetValue(Convert.ToInt64(ToId), out var user);
                Chats.TryGetValue(Convert.ToInt64(ToId), out var chat);
                contact_object = user != null ? new Debugger { FirstName = user.first_name, LastName = user.last_name, Phone = user.phone, Username = user.username } :
                                chat != null ? new Debugger { ConferenceName = chat.Title } : default;
            }
            AxMessage.LogSendMessage(new SendMessLog
            {
                To = contact_object is null ? ToId : contact_object.Phone is null ? contact_object.Telegram : contact_object.Phone,
                AgentId = 0,
                SentSuccess = false,
                MessageTo = Convert.ToString(content),
                ErrMessage = Ex.Message is null ? Convert.ToString(Ex) : Ex.Message,
                AutomatedMessage = false,

            });
            return new RsApi<Message>
            {
                IsSent = false,
                ReportResult = "hasError-blocked",
                ToId = contact_object is null ? ToId : contact_object.Phone is null ? ToId : contact_object.Phone,
                ErrMessage = Ex.Message is null ? Convert.ToString(Ex) : Ex.Message
            };
        }
        // A null OriName skips the file map. A duplicate name is removed and re-added, so a second
        // send of "x.pdf" replaces the stored media string.
        if (OriName == null || LstFiles.TryAdd(OriName, (string)result.media.ToString()))
        {

        }
        else
        {
            LstFiles.Remove(OriName);
            LstFiles.Add(OriName, result.media.ToString());
        }
        // Campaign sends log a HasBeenSent status line in the same pipe format used for failures.
        if (CampaignId > 0)
        {
            SendLogs($"{Cfg.SendLogCampaignStatus}|{ToId}|HasBeenSent|-{CampaignId}|-{CampaignResultId}|-{SenderAccountId}");
        }
        var rs = new RsApi<Message>
        {

            Tujuan = ToId,
            Result = result,
            IsSent = true,
            ReportResult = "SendMessageBase",
            ToId = contact_object is null ? ToId : contact_object.Phone is null ? ToId : contact_object.Phone,
            ErrMessage = null
        };

        return rs;
    }

    /// <summary>
    /// Only media whose type name contains MessageMediaDocument is downloaded, to "{id}-file.jpg"
    /// under RootBrowserFolder. An empty text gives "doc", any other text gives "wcaption", and
    /// other messages give "none".
    /// </summary>
    public static async Task<string> ProcessFile(Message msg)
    {
        var what = "none";
        string filename;
        var type = msg.media?.GetType()?.Name;

        if (type != null)
        {
            if (type.Contains("MessageMediaDocument"))
            {
                filename = msg.id + "-file.jpg";

                using (var fileStream = File.Create($"{RootBrowserFolder}/{filename}"))
                {
                   await _client.DownloadFileAsync((MessageMediaDocument)msg.media, fileStream);
                }
                if (msg.message == "")
                {
                    what = "doc";
                    HelperShared.Tujuan = $@"./Browser/{filename}";
                }
                else
                {
                    what = "wcaption";

                    HelperShared.Tujuan = $@"./Browser/{filename}";


                    // The message text becomes the shared caption for the "wcaption" case.
                    HelperShared.Cpt = msg.message;
                }
            }
        }

        return what;
    }

    public static async Task ProcessMessage(RabbitMsg msg)
    {
        // Returns at once when no Telegram client exists.
        if (_client == null) return;

        var from = msg.from;
        var what = "none";




        if (what == "text")
        {
            HelperShared.Cpt = msg.report;
        }
        else if (what == "img")
        {

            what = "url";
            HelperShared.Tujuan = msg.OriginPath;

        }
        else if (what == "audio")
        {
            what = "audio";

        }
        else if (what == "mp4")
        {
            what = "video";
            if (!string.IsNullOrEmpty(msg.report)) what = "wcaptionvideo";
        }
        else if (what == "doc")
        {
            var doc = msg.OriginPath;

            if (doc != null && msg.OriginPath != null)
            {
                // Dictionary.Add throws ArgumentException if OriName is already a key, unlike the
                // replace logic in sendMessageBase.
                LstFiles.Add(msg.OriName, msg.OriginPath);
                what = "url";
                if (!string.IsNullOrEmpty(msg.report)) what = "wcaption";
            }
        }
        else if (what == "FailProcessing")
        {
            what = "text";
            HelperShared.Cpt = "*no url in MessageMediaWebPage };";



        }
    }

    /// <summary>
    /// Only writes a log line with the account's client id.
    /// </summary>
    public static async Task RabbitContact(TL.User user, TL.Message m, Account account)
    {
        SendLogs($"AutoContact-{Program.Account.ClientId}");


    }

    public static async Task RabbitAccount(TL.User user, TL.Message? m, Account account, string AgentId = "0", long msgId = 0, bool dariCRM = false)
    {
        // ACCESS DENIED
        if (user is TL.User)
        {
            return;
        }
    }

    /// <summary>
    /// Logs the request, converts urlFile through Helper.CdnToFcm with the account token and
    /// swallows any error from that. It returns an empty response list with Error set to 1.
    /// </summary>
    public static async Task<RsApi<List<BotResponse>>> RabbitAccountBOT(string to, dynamic msg, Account account, string TipeMsg = "text", string urlFile = $"{HelperShared.URLROOT}/Inbox/img/product-not-found.png")
    {
        // Payload with the agent key, target, message, a random unique id, the message type and
        // the file URL, serialized to JSON below.
        var apiKeyObj = new
        {
            account_id = account.AgentRabbit.key,
            to,
            msg,
            uniqueId = AxUtility.GenerateRandomID(),
            TipeMsg,
            urlFile
        };
        string jsonPayload = JsonConvert.SerializeObject(apiKeyObj);
        try
        {
            await Console.Out.WriteLineAsync($@"[RabbitAccountBOT] {account.AgentRabbit.key} - {msg}");
            urlFile = Helper.CdnToFcm(urlFile, account.ClientAccessToken);

        }
        catch (Exception exx)
        {

        }
        var rsResult = new List<BotResponse>();


        return new RsApi<List<BotResponse>>
        {
            Result = rsResult,
            Error = 1,
            Honor = "Request is success",
            ErrorMessage = null
        };

    }

    /// <summary>
    /// Stores a sent message as CRM chat history, using the sent message's ID and Date with the
    /// formatted report text.
    /// </summary>
    public static void RabbitAccountCRM(string ToId, RabbitMsg msg, Account account, long msgId, RsApi<Message> m, string from, bool isLoc = false)
    {
        var textInfo = AppShared.Text(msg.report);
        var handphoneAktif = from;

        var contact = new MessStr
        {
            id = Convert.ToInt64(msg.id),
            date = msg.date,
            report = textInfo,
        };
        var contactList = new Dictionary<string, object>
                {
                    { "date", AppShared.FormatDateTime(msg.date) },
                    { "report", textInfo },
                    {"idmsg",msg.id },

                };
        // Location sends and calls without a send result are not saved. m.Result must be non-null
        // when m is given.
        if (!isLoc && m != null)
        {
            var response = AxMessage.SaveChatFromChatBOTV2(account, new NbContact
            {
                id = m.Result.ID,
                date = m.Result.Date,
                report = textInfo,
            }, "");
        }

    }


}
