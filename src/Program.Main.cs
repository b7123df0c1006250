using ChatManagerShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TL;

namespace ObveTra
{
    public partial class Program
    {
        public static Dictionary<long, WTelegram.Client> clients = new Dictionary<long, WTelegram.Client>();
        static readonly System.Timers.Timer SendTimer = new System.Timers.Timer(1000);

        [STAThread]
        public static void Main()
        {
            // Relative paths (appsettings.json, Log/ and the folders below) resolve next to the
            // executable, whatever directory it was started from. This must run before
            // LoadSettings.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            LoadSettings("appsettings.json");
            System.Windows.Forms.Application.Run(new Form1());
        }

        // sets, from the settings file, the fields the agent reads
        public static void LoadSettings(string path)
        {
            // A missing Account or AppSettings key throws on ToObject. BaseUrl is set before
            // ApiSession is built from it, and Accounts is replaced by the single configured
            // account.
            var settings = JObject.Parse(File.ReadAllText(path));
            Account = settings["Account"].ToObject<Account>();
            Cfg = settings["AppSettings"].ToObject<AppSettings>();
            _ApiId = (string)settings["ApiId"];
            _ApiHash = (string)settings["ApiHash"];
            RootBrowserFolder = (string)settings["RootBrowserFolder"];
            ChatM.PathSessions = (string)settings["PathSessions"];
            ChatM.Cfg.BaseUrl = (string)settings["BaseUrl"];
            ChatM.ApiSession = new ApiSession(ChatM.Cfg.BaseUrl, (string)settings["ApiCookie"]);
            ChatM.Accounts = new List<Account> { Account };
            HelperShared.URLCHATSERVERREMOTE = (string)settings["ChatServer"];
            HelperShared.ClientId = Account.UserName;
            HelperShared.EncryptIdKey = (string)settings["EncryptIdKey"];
            WTelegram.Client.DataFile = (string)settings["TelegramData"];
            // CreateDirectory does nothing for an existing folder and throws for a null or empty
            // path, so FolderSess, RootBrowserFolder and PathSessions must all be set.
            foreach (var folder in new[] { "Log", Cfg.FolderSess, RootBrowserFolder, ChatM.PathSessions }) Directory.CreateDirectory(folder);
        }

        // a log line of the agent, also sent to the chat server while the agent is linked
        public static void SendLogs(string text)
        {
            Serilog.Log.Information("[SendLogs] {Text}", text);
            // Sent only when clientAgent exists and is running; otherwise the text is just logged.
            if (clientAgent?.IsRunning == true) clientAgent.Send(text);
        }

        // the verification code Telegram sent, which the user writes to Log/verificationCode.txt; each file answers one prompt
        public static string OnUserAuthHandler(string what)
        {
            // Polls every 500 ms for up to 5 minutes and returns "" on timeout. The file is
            // deleted once read, so the next prompt waits for a fresh file. Trim drops a trailing
            // newline left by an editor.
            SendLogs($"Waiting for the {what} in Log/verificationCode.txt");
            for (var until = DateTime.Now.AddMinutes(5); DateTime.Now < until; Thread.Sleep(500))
                if (File.Exists("Log/verificationCode.txt"))
                {
                    var code = File.ReadAllText("Log/verificationCode.txt").Trim();
                    File.Delete("Log/verificationCode.txt");
                    return code;
                }
            return "";
        }

        // the contact a send went to, by id, username or phone, among the users Telegram named
        public static Debugger GetContactData(string id)
        {
            // Returns the first user whose id text, username or phone equals id. Returns null when
            // none match or when Users is null.
            var user = Users?.Values.FirstOrDefault(u => $"{u.id}" == id || u.username == id || u.phone == id);
            return user == null ? null : new Debugger { FirstName = user.first_name, LastName = user.last_name, Phone = user.phone, Username = user.username, Telegram = $"{user.id}" };
        }

        public static async Task CountNewContact()
        {
            var ids = await _client.Contacts_GetContactIDs();
            SendLogs($"CountNewContact-{ids.Length}");
        }

        // answers the chat server, over the agent's websocket, with the message a send gave
        public static Task<RsApi<Message>> websocketReply(long SenderAccountId, int? msgId, long CampaignId)
        {
            // A null msgId counts as a failed send ("hasError-Send"). The returned task is already
            // complete.
            var rs = new RsApi<Message> { IsSent = msgId != null, ReportResult = msgId == null ? "hasError-Send" : "Sent" };
            SendLogs(JsonConvert.SerializeObject(new { SenderAccountId, msgId, CampaignId, rs.IsSent }));
            return Task.FromResult(rs);
        }
    }
}
