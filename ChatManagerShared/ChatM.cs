using Serilog;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ChatManagerShared
{
    /// <summary>The chat manager's state for this agent: accounts, sessions folder, API address and session.</summary>
    public class ChatM
    {
        /// <summary>
        /// Joined to file names with no separator in between, so a non-empty value has to end with
        /// a path separator.
        /// </summary>
        public static string PathSessions = "";
        public static List<Account> Accounts = new List<Account>();
        public static ChatConfig Cfg = new ChatConfig();
        public static ApiSession ApiSession;

        public class ChatConfig
        {
            public string BaseUrl { get; set; }
        }

        /// <summary>A message the Botpress Cloud bot sends back for a contact.</summary>
        public class BotCloudWebhook
        {
            public string type { get; set; }
            public dynamic payload { get; set; }
        }

        public static class ChatAgent
        {
        }

        public class User
        {
        }

        public class QuoteProperty
        {
        }

        /// <summary>
        /// One logger per tool and name, writing at Debug and above to the console and to
        /// Log/{tool}-{name}.log. shared: true lets more than one logger or process append to the
        /// same file. The relative path resolves against the current directory.
        /// </summary>
        public static ILogger GetSerilogsAgent(string tool, string name) =>
            new LoggerConfiguration().MinimumLevel.Debug()
                .WriteTo.Console()
                .WriteTo.File($"Log/{tool}-{name}.log", shared: true)
                .CreateLogger();
    }

    public static class HelperShared
    {
        public const string URLROOT = "http://127.0.0.1:5080";
        public static string URLCHATSERVERREMOTE = "ws://127.0.0.1:5080";
        public static string ClientId;
        public static string EncryptIdKey; // the key of the encrypted session ids, from the settings
        public static string Tujuan;
        public static string Cpt;
        public static List<ObsalinAgent> listAgents = new List<ObsalinAgent>();
        public static List<CrmLeadPlus> CrmLeadPlus = new List<CrmLeadPlus>();
        static readonly HashSet<string> written = new HashSet<string>();

        /// <summary>
        /// HMAC-SHA256 over the UTF-8 bytes, returned as 64 lowercase hex digits with no dashes.
        /// The same message and key always give the same string, and a null key or message throws
        /// from Encoding.GetBytes.
        /// </summary>
        public static string HashHMACHex(string message, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(message))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Session id 0 maps to the empty string. Any other id maps to the HMAC of its decimal
        /// text, e.g. 42 hashes "42" under EncryptIdKey.
        /// </summary>
        public static string GetEncryptId(ChatSessions session) =>
            session.ChatSessionId == 0 ? "" : HashHMACHex($"{session.ChatSessionId}", EncryptIdKey);

        public static void SendMessageToBot(string text) => Log.Information("[bot] {Text}", text);

        public static void WriteOnceToLog(string text)
        {
            // Add returns false for text already seen, so each distinct line is logged once per
            // process. The set is never cleared, and only the check is under the lock, not the
            // write.
            lock (written)
                if (!written.Add(text)) return;
            Log.Information(text);
        }
    }

    public static class AxBot
    {
        /// <summary>Null when the text is a JSON object or array, else why it is not.</summary>
        public static string IsValidJson(string text, string source)
        {
            try
            {
                var token = JToken.Parse(text);
                // A scalar such as 42 or "x" parses but is refused. A parse failure returns the
                // parser's message instead of throwing.
                return token is JObject || token is JArray ? null : $"not a JSON object: {source}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }

    public static class AxUtility
    {
        public static string GenerateRandomID() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// The pattern is non-greedy, so "&lt;b&gt;hi&lt;/b&gt;" becomes "hi" instead of losing
        /// everything between the first &lt; and the last &gt;. '.' does not match a newline, so a
        /// tag split across lines stays. Null gives "".
        /// </summary>
        public static string StripTags(string html) => Regex.Replace(html ?? "", "<.*?>", "");
    }

    public static class AppShared
    {
        public static string Text(string text) => AxUtility.StripTags(text).Trim();

        /// <summary>
        /// Uses a 24-hour clock with no zone or offset, so the caller decides whether date is local
        /// or UTC.
        /// </summary>
        public static string FormatDateTime(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss");
    }

    public static class Helper
    {
        /// <summary>The file URL with the account's access token, as the CDN serves it.</summary>
        public static string CdnToFcm(string url, string token) =>
            string.IsNullOrEmpty(token) ? url : $"{url}{(url.Contains("?") ? "&" : "?")}access_token={Uri.EscapeDataString(token)}";
    }

    public class IdGenerator
    {
        /// <summary>
        /// Static, so every IdGenerator instance shares one sequence.
        /// </summary>
        static long last;

        public long NextId()
        {
            // Ids strictly increase even when the clock repeats a tick or steps back. With last at
            // 100 and Ticks at 90, the next id is 101.
            lock (typeof(IdGenerator))
                return last = Math.Max(DateTime.UtcNow.Ticks, last + 1);
        }
    }
}
