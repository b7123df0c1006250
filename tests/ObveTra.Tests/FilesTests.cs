using System.Text;
using ChatManagerShared;
using Newtonsoft.Json.Linq;
using Xunit;
using static ObveTra.Tests.AgentFixture;

namespace ObveTra.Tests
{
    [Collection("Agent")]
    public class FilesTests
    {
        [Fact]
        public async Task FileHelpersReadLocalAndServedFiles()
        {
            ServerFile("unduh.txt", "dari server");
            var local = Program.GetLocalFile($"{HelperShared.URLROOT}/file/unduh.txt", "unduh.txt");
            // The served file is downloaded into Browser, and GetLocalFile returns that relative
            // path.
            Assert.Equal(Path.Combine("Browser", "unduh.txt"), local);
            Assert.Equal("dari server", File.ReadAllText(local));

            var fromPath = await new MessageMedia().fromFilePath(local);
            Assert.Equal(("text/plain", "unduh.txt"), (fromPath.mimetype, fromPath.filename));
            // Given a display name, fromUrl keeps it as the filename. The data still matches
            // because the content is identical.
            var fromUrl = await new MessageMedia().fromUrl(ServerFile("u.txt", "dari server"), null, "Asli.txt");
            Assert.Equal(fromPath.data, fromUrl.data);
            Assert.Equal("Asli.txt", fromUrl.filename);
            // fromUrlShared takes the filename from the last URL segment, "u.txt".
            var shared = await new MessageMediaShared().fromUrlShared(ChatM.Cfg.BaseUrl + "file/u.txt");
            Assert.Equal((fromPath.data, "u.txt"), (shared.data, shared.filename));
            Assert.Equal(fromPath.data, new MessageMediaShared().fromFilePathShared(local).data);

            Assert.True(FileFolderHelpers.SaveBase64ToFile(fromPath.data, "salinan.txt"));
            Assert.Equal(fromPath.data, FileFolderHelpers.GetBase64FromFile("salinan.txt"));
            Assert.Equal(fromPath.data, await FileFolderHelpers.GetBase64FromUrlAsync(ChatM.Cfg.BaseUrl + "file/u.txt"));
            // Input that isn't base64 makes SaveBase64ToFile return false rather than throw.
            Assert.False(FileFolderHelpers.SaveBase64ToFile("bukan base64!", "rusak.txt"));
        }

        [Fact]
        public async Task AnUploadGivesBackTheStoredFile()
        {
            var data = Convert.ToBase64String(Encoding.UTF8.GetBytes("isi unggahan"));
            var uploaded = JObject.Parse(await new ApiHelper().Base64ToMyObsalinFileAsync("api/upload", "text/plain", data, "unggah.txt"));
            Assert.Equal("unggah.txt", (string)uploaded["filename"]);
            Assert.Equal("isi unggahan", await Http.GetStringAsync((string)uploaded["url"]));

            var cookie = ChatM.ApiSession.Cookie;
            // With an empty cookie the upload yields "". The cookie is restored in finally because
            // ApiSession is shared.
            ChatM.ApiSession.Cookie = "";
            try
            {
                Assert.Equal("", await new ApiHelper().Base64ToMyObsalinFileAsync("api/upload", "text/plain", data, "unggah.txt"));
            }
            finally
            {
                ChatM.ApiSession.Cookie = cookie;
            }
        }

        [Fact]
        public async Task RabbitHandlersBuildTheBotPayloadAndTheCrmRecord()
        {
            var bot = await Program.Inbox.rabbitAccountBOT($"{Budi}", "halo bot", Program.Account, "text", HelperShared.URLROOT + "/file/a.png");
            // The bot request must succeed and return an empty result list.
            Assert.Equal(("Request is success", 0), (bot.Honor, bot.Result.Count));

            var sent = await Program.sendMessageBase($"{Budi}", "dicatat", null);
            Program.RabbitAccountCRM($"{Budi}", new RabbitMsg { id = 5, date = DateTime.Now, report = "<b>dicatat</b>" }, Program.Account, 0, sent, "inbox");
            // The stored report has its HTML tags stripped: "<b>dicatat</b>" is recorded as
            // "dicatat".
            WaitUntil(() => Listed("api/chat").Any(r => (long)r["Id"] == sent.Result.id && (string)r["Report"] == "dicatat"));

            await Program.RabbitContact(null, null, Program.Account);
            WaitUntil(() => AgentTexts().Contains("AutoContact-agent1"));
        }
    }
}
