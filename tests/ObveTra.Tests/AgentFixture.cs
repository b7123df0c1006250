using System.Diagnostics;
using System.Net.Http;
using ChatManagerShared;
using Newtonsoft.Json.Linq;
using ObveTra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObveTra.Tests
{
    /// <summary>
    /// Every test in the Agent collection shares this one fixture, so one server and one agent
    /// serve them all.
    /// </summary>
    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    // Starts the chat server stand-in and the agent, as Form1 does, in a folder of its own, and signs in with a code.
    public class AgentFixture : IDisposable
    {
        public const long Budi = 5200000002, Andi = 5200000004, Citra = 5200000005, Unknown = 5999999999;
        /// <summary>
        /// A new folder for each run, so the copied telegram.json and the Log files of earlier runs
        /// are never reused.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "obvetra-" + Guid.NewGuid().ToString("N"));
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080/") };
        readonly Process server;

        public AgentFixture()
        {
            // the agent keeps pool threads waiting (the websocket link, Start's wait, the code prompt): let the pool grow at once
            ThreadPool.SetMinThreads(32, 32);
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Dir, "files"));
            File.Copy(Path.Combine(bin, "telegram.json"), Path.Combine(Dir, "telegram.json"));
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(bin, "appsettings.json")));
            settings["Account"]["Min"] = settings["Account"]["Max"] = 0;
            foreach (var interval in ((JObject)settings["AppSettings"]).Properties().Where(p => p.Name.StartsWith("Interval")))
                interval.Value = 0;
            // This is set before settings are written and loaded, so appsettings.json, Log/ and
            // telegram.json all resolve inside Dir.
            Environment.CurrentDirectory = Dir;
            File.WriteAllText("appsettings.json", settings.ToString());
            Program.LoadSettings("appsettings.json");

            // The bin path ends in the configuration folder, then the framework folder, so the
            // server built in the same configuration is started.
            var configuration = new DirectoryInfo(bin).Parent.Name;
            var dll = Path.GetFullPath(Path.Combine(bin, $"../../../../../stubs/ChatServer/bin/{configuration}/net10.0/ChatServer.dll"));
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:5080 --files \"{Dir}/files\"") { UseShellExecute = false, RedirectStandardOutput = true });
            server.BeginOutputReadLine();
            // GetStringAsync throws until the server accepts connections.
            WaitUntil(() => { try { Http.GetStringAsync("agent/messages").Wait(); return true; } catch { return false; } });

            Task.Run(Program.Start);
            WaitUntil(() => Program.IsTelegramReady);
            SignIn("12345");
            WaitUntil(() => Program.IsConnected && Program.IsTelegramReady);
        }

        public void Dispose()
        {
            server.Kill();
        }

        // writes the verification code once the new client waits for it
        public static void SignIn(string code, WTelegram.Client before = null)
        {
            // Waiting for a client other than the one passed in keeps a re-login from writing the
            // code for the old client.
            WaitUntil(() => Program._client != null && Program._client != before);
            Thread.Sleep(300);
            // The code is written aside and then moved, so the agent never reads a half-written
            // file.
            File.WriteAllText("Log/code.tmp", code);
            File.Move("Log/code.tmp", "Log/verificationCode.txt");
        }

        public static void WaitUntil(Func<bool> done, int seconds = 30)
        {
            for (var until = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(100))
                if (DateTime.Now > until) throw new TimeoutException();
        }

        public static JObject Data() => JObject.Parse(File.ReadAllText("telegram.json"));

        public static JObject LastTo(long peer) => Data()["messages"].Cast<JObject>().LastOrDefault(m => (long)m["peer"] == peer && (bool)m["out"]);

        public static string[] AgentTexts() => JArray.Parse(Http.GetStringAsync("agent/messages").Result).Select(m => (string)m["text"]).ToArray();

        public static JArray Listed(string resource) => JArray.Parse(Http.GetStringAsync(resource).Result);

        public static string ServerFile(string name, string text)
        {
            File.WriteAllText(Path.Combine(Dir, "files", name), text);
            return ChatM.Cfg.BaseUrl + "file/" + name;
        }
    }
}
