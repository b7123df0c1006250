using ChatManagerShared;
using Newtonsoft.Json;
using Xunit;
using static ObveTra.Tests.AgentFixture;

namespace ObveTra.Tests
{
    [Collection("Agent")]
    public class QueueTests
    {
        /// <summary>
        /// The detail id is id + 1, so campaign 71 reports as -71|-72 in the status line.
        /// </summary>
        static RabbitMsg Queued(string source, string body, string phone, string attachment = null, long id = 61) => new RabbitMsg
        {
            Source = source,
            PlatAccountId = 1,
            ToId = phone,
            Data = new Campaign { Id = id, Name = "budi", Body = body, Attachment = attachment },
            Detail = new CampaignResult { Id = id + 1, Body = body, ProcessBy = 1 },
            Contact = new CampaignContact { Phone = phone, Name = "Budi" },
        };

        /// <summary>
        /// Attachments travel as a JSON array of UploadFile, holding the stored name and the
        /// display name.
        /// </summary>
        static string Attachment(string filename, string originalName) =>
            JsonConvert.SerializeObject(new[] { new UploadFile { Filename = filename, OriginalName = originalName } });

        [Fact]
        public async Task ACampaignGoesThroughTheOutboxTimer()
        {
            ServerFile("brosur.txt", "isi brosur");
            await Program.OnTimerAntrian(Queued("Campaign", "Promo hari ini", $"{Budi}", Attachment("brosur.txt", "Brosur.txt"), 71));
            WaitUntil(() => (string)LastTo(Budi)["media"]?["file_name"] == "brosur.txt");
            Assert.Contains(Data()["messages"], m => (string)m["message"] == "Promo hari ini");
            // This single campaign item must produce exactly two identical HasBeenSent lines.
            WaitUntil(() => AgentTexts().Count(t => t == $"campaign-status|{Budi}|HasBeenSent|-71|-72|-1") == 2);
            // Once the item is processed, the outbox file for account 1 must be left as an empty
            // array.
            Assert.Equal("[]", File.ReadAllText("Sessions/OutboxTelegram-1.json"));
        }

        [Theory]
        [InlineData("text", "{\"text\":\"Halo\"}", "Obsalin Bot: Halo")]
        [InlineData("choice", "{\"text\":\"Pilih\",\"options\":[{\"label\":\"Ya\",\"value\":\"y\"}]}", "Obsalin Bot: Pilih\n- Ya\n    ketik \"y\"")]
        [InlineData("dropdown", "{\"text\":\"Kota\",\"options\":[{\"label\":\"Bogor\",\"value\":\"1\"}]}", "Obsalin Bot: Kota\n- Bogor\n    ketik \"1\"")]
        [InlineData("carousel", "{\"items\":[{\"title\":\"Kaos\",\"subtitle\":\"Rp 50.000\",\"imageUrl\":\"kaos.png\"}]}", "Obsalin Bot: \n- Kaos\nRp 50.000\nkaos.png\n")]
        [InlineData("location", "{\"address\":\"Kantor\",\"latitude\":-6.2,\"longitude\":106.8}", "Obsalin Bot: https://maps.google.com/maps?q=-6.2,106.8&z=20")]
        public async Task BotpressCloudTextPayloadsAreSentAndRecorded(string type, string payload, string sent)
        {
            var body = $"{{\"type\":\"{type}\",\"payload\":{payload}}}";
            // The contact id is the suffix after the "bp-conv-tg-1-" prefix.
            await Program.OnTimerAntrian(Queued("BotpressCloud", body, $"bp-conv-tg-1-{Budi}"));
            var message = LastTo(Budi);
            Assert.Equal(sent, (string)message["message"]);
            WaitUntil(() => Listed("api/chat").Any(r => (long)r["Id"] == (long)message["id"]));
        }

        [Theory]
        [InlineData("image", "imageUrl", "foto.png", null)]
        [InlineData("card", "imageUrl", "kartu.png", null)]
        [InlineData("audio", "audioUrl", "lagu.mp3", "voice")]
        [InlineData("video", "videoUrl", "klip.mp4", null)]
        [InlineData("file", "fileUrl", "data.csv", null)]
        public async Task BotpressCloudMediaPayloadsAreSentWithTheirOptions(string type, string field, string name, string flag)
        {
            var url = ServerFile(name, "isi " + name);
            var body = $"{{\"type\":\"{type}\",\"payload\":{{\"{field}\":\"{url}\",\"title\":\"Judul.csv\"}}}}";
            await Program.OnTimerAntrian(Queued("BotpressCloud", body, $"bp-conv-tg-1-{Budi}"));
            var media = LastTo(Budi)["media"];
            // For "file" payloads the title replaces the name from the URL. Other types keep the
            // URL's file name.
            Assert.Equal(type == "file" ? "Judul.csv" : name, (string)media["file_name"]);
            // Only audio sets a flag: it is sent as voice.
            if (flag != null) Assert.True((bool)media[flag]);
            WaitUntil(() => Listed("api/chat").Any(r => (long)r["Id"] == (long)LastTo(Budi)["id"]));
        }

        [Fact]
        public async Task TheCrmOutboxSendsTheTextThenEachAttachmentAndRecordsThem()
        {
            ServerFile("rekaman.mp3", "mp3");
            await Program.OnTimerAntrian(Queued("OutboxCRM", "Pesan CRM", $"{Budi}", Attachment("rekaman.mp3", "Rekaman.mp3")));
            // These are Budi's last two messages in sent order: the text first, then the
            // attachment.
            var sent = Data()["messages"].Where(m => (long)m["peer"] == Budi).Reverse().Take(2).Reverse().ToArray();
            Assert.Equal("Pesan CRM", (string)sent[0]["message"]);
            Assert.Equal("Rekaman.mp3", (string)sent[1]["media"]["file_name"]);
            Assert.True((bool)sent[1]["media"]["voice"]);
            WaitUntil(() => Listed("api/chat").Count(r => (long)r["Id"] == (long)sent[0]["id"] || (long)r["Id"] == (long)sent[1]["id"]) == 2);
            // The CRM text must also be listed in ListPsnRbt with dariCRM set.
            Assert.Contains(Program.ListPsnRbt, r => r.Pesan == "Pesan CRM" && r.dariCRM);
        }
    }
}
