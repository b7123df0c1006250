using ChatManagerShared;
using Xunit;
using static ObveTra.Tests.AgentFixture;

namespace ObveTra.Tests
{
    /// <summary>
    /// Shares the Agent fixture with the other collections and runs serially with them.
    /// </summary>
    [Collection("Agent")]
    public class SendTests
    {
        [Fact]
        public async Task SendMessageSendsEachTypeToTheContact()
        {
            await Program.sendMessage("1", $"{Budi}", null, "teks biasa", "text", null, 0, 0);
            Assert.Equal("teks biasa", (string)LastTo(Budi)["message"]);

            File.WriteAllText("gambar.png", "png");
            await Program.sendMessage("1", $"{Budi}", "gambar.png", "", "img", "gambar.png", 0, 0);
            Assert.Equal("gambar.png", (string)LastTo(Budi)["media"]["file_name"]);

            File.WriteAllText("laporan.txt", "isi laporan");
            // The contact name "budi" in lower case must still reach Budi's numeric id.
            await Program.sendMessage("1", "budi", "laporan.txt", "Laporan bulanan", "file", "laporan.txt", 0, 0);
            Assert.Equal(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("isi laporan")), (string)LastTo(Budi)["media"]["data"]);

            // A location goes out as its "lat,long" text.
            await Program.sendMessage("1", $"{Budi}", "-6.2,106.8", null, "location", null, 0, 0);
            Assert.Equal("-6.2,106.8", (string)LastTo(Budi)["message"]);
        }

        [Fact]
        public async Task ACampaignItemWaitsInTheQueueForTheTimer()
        {
            // Non-zero campaign ids 31 and 32 send through the queue. The status line carries them
            // negated: -31|-32.
            await Program.sendMessage("1", $"{Budi}", "promo akhir tahun", "", "text", null, 31, 32);
            WaitUntil(() => (string)LastTo(Budi)["message"] == "promo akhir tahun");
            WaitUntil(() => AgentTexts().Contains($"campaign-status|{Budi}|HasBeenSent|-31|-32|-1"));
        }

        [Fact]
        public async Task SendGoesThroughTheAccountsClientAndRepliesOverTheWebsocket()
        {
            await Program.Send("1", $"{Budi}", "halo lewat Send", null, "text", 0, 0);
            Assert.Equal("halo lewat Send", (string)LastTo(Budi)["message"]);

            // Send looks up file names in a Files folder three levels above the base directory.
            // The folder is removed once the send is done.
            var files = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../Files"));
            Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(files, "kirim.jpg"), "jpg");
            await Program.Send("1", $"{Budi}", "kirim.jpg", "keterangan", "image", 41, 0);
            Directory.Delete(files, true);
            var sent = LastTo(Budi);
            Assert.Equal("kirim.jpg", (string)sent["media"]["file_name"]);
            Assert.Equal("keterangan", (string)sent["message"]);
            // The websocket reply must carry the message id, CampaignId 41 and IsSent true.
            WaitUntil(() => AgentTexts().Any(t => t.Contains($"\"msgId\":{sent["id"]},\"CampaignId\":41,\"IsSent\":true")));
        }

        [Fact]
        public async Task SendCallsReportBlockedUnknownAndNotMutualContacts()
        {
            // A blocked contact maps to "hasError-blocked" with the raw USER_IS_BLOCKED (400)
            // text.
            var blocked = await Program.SendMessageMedia($"{Andi}", "gambar.png", "gambar.png");
            Assert.Equal("hasError-blocked", blocked.ReportResult);
            Assert.Equal("USER_IS_BLOCKED (400)", blocked.ErrMessage);

            // An unknown peer reports the failing call's name: "hasError-SendMessageFile".
            var unknown = await Program.SendMessageFile($"{Unknown}", "laporan.txt", "laporan.txt");
            Assert.Equal("hasError-SendMessageFile", unknown.ReportResult);
            Assert.Equal("PEER_ID_INVALID (400)", unknown.ErrMessage);

            var notMutual = await Program.SendText($"{Citra}", "halo");
            // A contact that isn't mutual yields "handphone bukan kontak" with code 400.
            Assert.Equal("handphone bukan kontak", notMutual.ReportResult);
            Assert.Equal(400, notMutual.ErrCode);

            var failed = await Program.sendMessageBase($"{Unknown}", "halo", null);
            Assert.True(failed.IsError);
            Assert.Equal("PEER_ID_INVALID (400)", failed.ErrMessage);
        }

        [Fact]
        public async Task WithCryptIdsABlockedCampaignSendIsReported()
        {
            Program.Cfg.IsCryptID = true;
            try
            {
                // With crypt ids the status line puts "0" before hasError-blocked, giving
                // 0hasError-blocked|-51|-52|-1.
                var blocked = await Program.SendText($"{Andi}", "promo", 51, 52, 1);
                Assert.Equal("hasError-blocked", blocked.ReportResult);
                WaitUntil(() => AgentTexts().Contains($"campaign-status|{Andi}|0hasError-blocked|-51|-52|-1"));
            }
            finally
            {
                Program.Cfg.IsCryptID = false;
            }
        }

        [Fact]
        public async Task SendMessageBaseHandsOnTheCaptionAndTheMediaOptions()
        {
            File.WriteAllText("suara.mp3", "mp3");
            var voice = await new MessageMedia().fromFilePath("suara.mp3");
            // The caption and the voice option must both reach the sent message.
            var rs = await Program.sendMessageBase($"{Budi}", voice, "Suara.mp3", new MessageSendOptions { caption = "dengar ini", sendAudioAsVoice = true });
            Assert.False(rs.IsError);
            Assert.Equal(rs.Result.id, (int)LastTo(Budi)["id"]);
            var media = LastTo(Budi)["media"];
            Assert.True((bool)media["voice"]);
            Assert.Equal("Suara.mp3", (string)media["file_name"]);
            Assert.Equal("dengar ini", (string)LastTo(Budi)["message"]);
            // The sent file is recorded in LstFiles under the given name, not the path.
            Assert.True(Program.LstFiles.ContainsKey("Suara.mp3"));
        }
    }
}
