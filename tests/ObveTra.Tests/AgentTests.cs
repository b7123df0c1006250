using System.Net.Http;
using System.Text;
using ChatManagerShared;
using Newtonsoft.Json;
using Xunit;
using static ObveTra.Tests.AgentFixture;

namespace ObveTra.Tests
{
    /// <summary>
    /// Tests in this collection share one fixture and xUnit runs them one at a time. That matters
    /// because they all change static Program state.
    /// </summary>
    [Collection("Agent")]
    public class AgentTests
    {
        [Fact]
        public void StartSignsInWithTheCodeAndLinksToTheChatServer()
        {
            var self = Data()["self"];
            Assert.Equal("Obsalin", (string)self["first_name"]);
            Assert.Equal("Agent", (string)self["last_name"]);
            Assert.True(File.Exists("Session/agent1.session"));
            // The active client must be the one registered under account 1, the id that the reply
            // and queue tests address.
            Assert.Same(Program._client, Program.clients[1]);
            Assert.Contains("change-status", AgentTexts());
            Assert.Contains("SendStatus-STARTCLIENT", AgentTexts());
        }

        [Fact]
        public async Task AnEmptyCodeIsRefusedAndASavedSessionNeedsNone()
        {
            // With no chat session, Login takes the verification-code path instead of resuming a
            // saved session.
            Program.Session = null;
            Program.Account.UserName = "agent2";
            var signedIn = Program._client;
            var login = Task.Run(Program.Login);
            // An empty code must end the login without writing a session file for agent2.
            SignIn("", signedIn);
            await login;
            Assert.False(File.Exists("Session/agent2.session"));

            // each code file answers one prompt: a second prompt waits for a new one
            File.WriteAllText("Log/verificationCode.txt", "111");
            Assert.Equal("111", Program.OnUserAuthHandler("verification_code"));
            var second = Task.Run(() => Program.OnUserAuthHandler("verification_code"));
            // Gives the second prompt time to start waiting, so it reads the "222" file instead of
            // finding it already written.
            Thread.Sleep(1000);
            File.WriteAllText("Log/verificationCode.txt", "222");
            Assert.Equal("222", await second);

            // Signs agent1 back in so later tests in the collection find a live client.
            Program.Account.UserName = "agent1";
            await Program.Login();
            Assert.Same(Program._client, Program.clients[1]);

            // a session kept in nb.save becomes the file of a new chat session, which then needs no code
            File.WriteAllText("nb.save", JsonConvert.SerializeObject(new TelegramSession { sessionData = File.ReadAllBytes("Session/agent1.session") }));
            // Session id 8 names the resumed file NbSes.8.session, which is compared below.
            Program.Session = new ChatSessions { ChatSessionId = 8 };
            try
            {
                var resumed = Task.Run(Program.Login);
                WaitUntil(() => resumed.IsCompleted);
                Assert.Same(Program._client, Program.clients[1]);
                Assert.Equal(File.ReadAllText("Session/agent1.session"), File.ReadAllText("Sessions/NbSes.8.session"));
            }
            finally
            {
                // Removes nb.save and clears Session so later Login calls don't resume from this
                // saved session.
                File.Delete("nb.save");
                Program.Session = null;
            }
        }

        [Fact]
        public async Task AReplyPushedByTheChatServerReachesTheContact()
        {
            // account_id "1" selects the client held in clients[1].
            var reply = $"{{\"account_id\":\"1\",\"to\":\"{Budi}\",\"message\":\"Halo dari server\",\"bubble_chats\":\"text\"}}";
            await Http.PostAsync("agent/reply", new StringContent(reply, Encoding.UTF8, "application/json"));
            WaitUntil(() => (string)LastTo(Budi)?["message"] == "Halo dari server");
            Assert.Contains("pong", AgentTexts());
        }

        [Fact]
        public async Task AnIncomingFileIsSavedToTheBrowserFolder()
        {
            var data = Data();
            var id = data["messages"].Max(m => (int)m["id"]) + 1;
            ((Newtonsoft.Json.Linq.JArray)data["messages"]).Add(Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                id, peer = Budi, @out = false, date = DateTime.UtcNow, message = "Dokumen", delivered = false,
                media = new { file_name = "doc.txt", mime_type = "text/plain", data = Convert.ToBase64String(Encoding.UTF8.GetBytes("isi dokumen")) }
            }));
            File.WriteAllText("telegram.json", data.ToString());
            // Waits for both the file and the caption, because Cpt and Tujuan are checked next.
            // The file keeps the -file.jpg name even for a text document.
            WaitUntil(() => File.Exists($"Browser/{id}-file.jpg") && HelperShared.Cpt == "Dokumen");
            Assert.Equal("isi dokumen", File.ReadAllText($"Browser/{id}-file.jpg"));
            Assert.Equal($"./Browser/{id}-file.jpg", HelperShared.Tujuan);
            Assert.Equal("Budi", Program.Users[Budi].first_name);

            // A media kind that ProcessFile has no case for yields "none" and saves nothing.
            Assert.Equal("none", await Program.ProcessFile(new TL.Message { id = 900, media = new MessageMediaPhoto() }));
            Assert.False(File.Exists("Browser/900-file.jpg"));

            // short and combined containers reach the handlers too
            await Program.TeleSession.Client_OnUpdate(new TL.UpdateShortMessage { id = 901, user_id = Budi, message = "Halo singkat" });
            var dewi = new TL.User { id = 5200000007, first_name = "Dewi" };
            // A combined container with no updates must still add its users to Program.Users.
            await Program.TeleSession.Client_OnUpdate(new TL.UpdatesCombined { updates = new TL.Update[0], users = new Dictionary<long, TL.User> { [dewi.id] = dewi }, chats = new Dictionary<long, TL.ChatBase>() });
            Assert.Same(dewi, Program.Users[dewi.id]);
            // ReadWrite sharing lets the log be read while it may still be open for writing.
            using (var log = new StreamReader(new FileStream("Log/Telegram-agent1.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("New message 901 from", log.ReadToEnd());
        }

        /// <summary>
        /// A media type of its own, used to show that ProcessFile answers "none" for it.
        /// </summary>
        class MessageMediaPhoto : TL.MessageMedia
        {
        }

        [Fact]
        public async Task StopStopsSendingAndUpdateSessionSignsInOnTheNewSession()
        {
            Program.Account.IsReconnect = true;
            Program.Stop(Program.Account);
            Assert.Null(Program._client);
            // After Stop there is no client, so a send must come back as an error.
            var stopped = await Program.sendMessageBase($"{Budi}", "tidak terkirim", null);
            Assert.True(stopped.IsError);

            // Session id 7 produces the NbSes.7.session and ChatSession-7.json files checked
            // below. Signing in needs the code given next.
            Program.UpdateSession(new ChatSessions { ChatSessionId = 7 });
            SignIn("54321");
            WaitUntil(() => File.Exists("Sessions/NbSes.7.session") && Program.clients[1] == Program._client);
            Assert.True(File.Exists("Sessions/ChatSession-7.json"));
            Assert.False(Program.IsStopped);
            // The message sent while stopped must never reach Budi.
            Assert.NotEqual("tidak terkirim", (string)LastTo(Budi)?["message"]);
            Program.Account.IsReconnect = false;
        }

        [Fact]
        public async Task UpdateBotStartsTheBotAndStopsIt()
        {
            // BotActive 1 starts the bot; 0 stops it and clears Inbox.botProcess.
            Program.Account.BotActive = 1;
            Program.UpdateBot(Program.Account);
            WaitUntil(() => Program.Bot != null && Program.Inbox.botProcess != null);
            Assert.Equal("Obsalin Bot: you said \"hai\"", await Program.Inbox.botProcess($"{Budi}", "hai"));

            Program.Account.BotActive = 0;
            Program.UpdateBot(Program.Account);
            WaitUntil(() => Program.Bot == null);
            Assert.Null(Program.Inbox.botProcess);
        }
    }
}
