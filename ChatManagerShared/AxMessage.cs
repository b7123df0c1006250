/*
 * Connects the chat manager to each account's agent and to the chat server's HTTP API. Inboxes are
 * kept in a shared static map keyed by the account Id as text, and SendMessage looks an inbox up
 * there to call its sendMessage delegate. An AxInbox registers itself in that map when it is
 * constructed, so it must exist before replies for its account can be delivered. The chat server
 * calls, the CRM calls and each chatbot's /init and /process calls all go through Api.PostAsync as
 * JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Serilog;
using System.Net.Http;
using System.Text;

namespace ChatManagerShared
{
    /// <summary>What the chat manager does with the agent's messages and sessions.</summary>
    public static class AxMessage
    {
        /// <summary>
        /// Maps a chat id to its session object; it only grows, and every access is under a lock on
        /// the map itself.
        /// </summary>
        static readonly Dictionary<long, ObsalinChat> chats = new Dictionary<long, ObsalinChat>();

        /// <summary>Delivers a reply of the chat server through the inbox of its account.</summary>
        public static Task SendMessage(string account_id, string to, string message, string bubble_chats, bool fromAgent)
        {
            AxInbox inbox;
            // Locks the same map that the AxInbox constructor locks while registering, so a lookup
            // never overlaps a write.
            lock (AxInbox.Inboxes)
                AxInbox.Inboxes.TryGetValue(account_id ?? "", out inbox);
            // A missing inbox or an unset sendMessage delegate both end here with a warning and a
            // completed task rather than an exception.
            if (inbox?.sendMessage == null)
            {
                Log.Warning("No inbox for account {AccountId}", account_id);
                return Task.CompletedTask;
            }
            // An empty or null bubble type means plain text, and plain text carries no file name.
            // Any other type takes the text after the last '/' as the file name, so
            // "media/img/a.png" gives "a.png".
            var tipe = string.IsNullOrEmpty(bubble_chats) ? "text" : bubble_chats;
            return inbox.sendMessage(account_id, to, message, message, tipe, tipe == "text" ? null : message?.Split('/').Last(), 0, 0);
        }

        public static Task<ChatSessions> UpdateSession(ChatSessions session)
        {
            // Overwrites one JSON file per session id under ChatM.PathSessions, so session 7
            // always lands in ChatSession-7.json.
            File.WriteAllText($"{ChatM.PathSessions}ChatSession-{session.ChatSessionId}.json", JsonConvert.SerializeObject(session));
            return Task.FromResult(session);
        }

        public static Task LogSendMessage(SendMessLog log)
        {
            Log.Warning("SendMessLog {Log}", JsonConvert.SerializeObject(log));
            return Task.CompletedTask;
        }

        /// <summary>The chat's session number, the same for the same chat.</summary>
        public static Task<ObsalinChat> ProceseChat(TelegramObj obj)
        {
            lock (chats)
            {
                // A new chat takes the next number from the map's size: the first chat gets 1 and
                // the third distinct chat gets 3, while a repeated ChatId returns the stored
                // object.
                if (!chats.TryGetValue(obj.ChatId, out var chat))
                    chats[obj.ChatId] = chat = new ObsalinChat { ChatSessionNumber = chats.Count + 1 };
                return Task.FromResult(chat);
            }
        }

        /// <summary>Records a chat message of the account in the chat server's CRM.</summary>
        public static Task<string> SaveChatFromChatBOTV2(Account account, NbContact contact, string source) =>
            Api.PostAsync(ChatM.Cfg.BaseUrl + "api/chat", new { AccountId = account.Id, Id = contact.id, Date = contact.date, Report = contact.report, Source = source });
    }

    /// <summary>The account's inbox: the delegates through which the chat manager reaches the agent.</summary>
    public class AxInbox
    {
        /// <summary>
        /// Matches the signature of Chatbot.BotProcess, so that method can be assigned here.
        /// </summary>
        public delegate Task<string> BotProcess(string from, string text);

        /// <summary>
        /// Keyed by the account's Id formatted as text, for example "42".
        /// </summary>
        public static readonly Dictionary<string, AxInbox> Inboxes = new Dictionary<string, AxInbox>();
        public Account Account { get; }
        public BotProcess botProcess;
        /// <summary>
        /// Called by SendMessage with the account id, the recipient, the message twice, the bubble
        /// type, the file name or null, and two zeros.
        /// </summary>
        public Func<string, string, object, string, string, string, long, long, Task> sendMessage;
        public Func<string, object, Account, string, string, Task<RsApi<List<BotResponse>>>> rabbitAccountBOT;

        public AxInbox(Account account)
        {
            Account = account;
            // A second inbox for the same Id replaces the first one in the map.
            lock (Inboxes)
                Inboxes[$"{account.Id}"] = this;
        }
    }

    /// <summary>The account's chatbot, reached at its endpoint.</summary>
    public class Chatbot
    {
        public class BotResult
        {
            public bool IsError { get; set; }
            public string ErrMsg { get; set; }
            public object Output { get; set; }
        }

        readonly string name, engine, endpoint, channel, username, password, options, accountChannel;

        public Chatbot(string BotName, string BotEngine, string BotEndpoint, string BotChannel, string BotUsername, string BotPassword, string BotOptions, string Channel)
        {
            name = BotName; engine = BotEngine; endpoint = BotEndpoint?.TrimEnd('/'); channel = BotChannel;
            username = BotUsername; password = BotPassword; options = BotOptions; accountChannel = Channel;
        }

        public async Task<BotResult> BotInit()
        {
            try
            {
                // The account's Channel is used only when BotChannel is null.
                var body = new { Name = name, Engine = engine, Channel = channel ?? accountChannel, Username = username, Password = password, Options = options };
                return JsonConvert.DeserializeObject<BotResult>(await Api.PostAsync($"{endpoint}/init", body));
            }
            catch (Exception ex)
            {
                // Any failure, whether the HTTP call, a non-success status or unreadable JSON, is
                // returned as an error result instead of being thrown.
                return new BotResult { IsError = true, ErrMsg = ex.Message };
            }
        }

        /// <summary>
        /// Exceptions are not caught here. A response without a "reply" field yields null.
        /// </summary>
        public async Task<string> BotProcess(string from, string text) =>
            (string)JObject.Parse(await Api.PostAsync($"{endpoint}/process", new { from, text }))["reply"];
    }

    /// <summary>The chat server's API.</summary>
    public class Api
    {
        /// <summary>
        /// A single client is shared by every post.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        internal static async Task<string> PostAsync(string url, object body)
        {
            var response = await http.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            // Throws on any non-2xx status, so callers never read the body of a failed response.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public Task ReportBroadcastCampaign(long CampaignId, long CampaignResultId, long AccountId, string Status, string Note) =>
            PostAsync(ChatM.Cfg.BaseUrl + "api/campaign/report", new { CampaignId, CampaignResultId, AccountId, Status, Note });
    }

    /// <summary>The signed-in session with the chat server's API: its client and its cookie.</summary>
    public class ApiSession
    {
        public string BaseUrl { get; }
        public string Cookie { get; set; }
        public RestClient client { get; }

        public ApiSession(string baseUrl, string cookie)
        {
            BaseUrl = baseUrl;
            Cookie = cookie;
            client = new RestClient(baseUrl);
        }

        /// <summary>
        /// The copy gets its own RestClient, and later changes to one session's Cookie do not reach
        /// the other.
        /// </summary>
        public ApiSession Clone() => new ApiSession(BaseUrl, Cookie);

        /// <summary>
        /// Reads Cookie when it is called, so a cookie set after construction is the one that is
        /// sent.
        /// </summary>
        public void SetRequestTambahan(RestRequest request) => request.AddHeader("Cookie", Cookie);
    }
}
