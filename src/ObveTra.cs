/*
 * Queues outgoing Telegram texts and media per account and sends them one item per timer tick.
 * AddMessage expands recipients and contents into queue items, saves the queue as JSON and rearms
 * the timer. Urgent items go at the front, after earlier urgent ones. Each tick takes the head
 * item, sends it through the sendMessageBase delegate, saves again and schedules the next tick.
 * The queue and the urgent counter are shared state and are guarded by locking the queue.
 */
using ChatManagerShared;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using TL;
using WTelegram;
using static System.Net.WebRequestMethods;

namespace ObveTra
{
    public static class StringHelper
    {
        public static string Left(this string input, int count)
        {
            if (input.Length > count) { return input.Substring(0, count); } else { return input; }
        }

        // string.Split(string) and IDictionary.TryAdd, which net48 lacks
        public static string[] Split(this string input, string separator) => input.Split(new[] { separator }, StringSplitOptions.None);

        public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }
    }

    public partial class TelegramOutbox
    {
        /// <summary>
        /// ProcessMessage invokes this for every item, so it must be assigned before the first
        /// tick; if it is unset, the call throws and the error is logged.
        /// </summary>
        public SendMessageBase sendMessageBase;
        /// <summary>
        /// content is the message text for text items or a MessageMedia for files, in which case
        /// OriName is the media filename and urlPath is the queued path or URL.
        /// </summary>
        public delegate Task<RsApi<TL.Message>> SendMessageBase(IdPlus To, dynamic content, string OriName, MessageSendOptions options = null, 
            long CampaigId = 0, long CampaignResultId = 0, long SenderAccountId = 0, string urlPath = "", bool isLocation = false, string IdAlias = null);
        /// <summary>
        /// Queue entry for one text to one recipient, serialized with the queue into the session
        /// file.
        /// </summary>
        public class TelegramSendMessage
        {
            public string ToId { get; set; }
            public string Message { get; set; }
            public MessageSendOptions Options { get; set; }
            public long CampaigId { get; set; }
            public long CampaignResultId { get; set; }
            public long SenderAccountId { get; set; }
        }

        /// <summary>
        /// Queue entry for one file to one recipient; a Filename starting with "http" is fetched as
        /// a URL, and any other Filename is read from disk.
        /// </summary>
        public class TelegramSendMedia
        {
            public string ToId { get; set; }
            public string Filename { get; set; }
            public string? Caption { get; set; }
            public MessageSendOptions Options { get; set; }
            public long CampaigId { get; set; }
            public long CampaignResultId { get; set; }
            public long SenderAccountId { get; set; }
        }

        class ClientManager
        {
            public AppSettings cfg => Program.Cfg;
        }

        readonly ClientManager _ClientManager = new ClientManager();
        readonly Account account;
        /// <summary>
        /// Bounds, in seconds, that every chosen interval is clamped into.
        /// </summary>
        readonly int min, max;
        readonly List<object> queue = new List<object>();
        /// <summary>
        /// Fires once per Start, and each tick rearms it after processing.
        /// </summary>
        readonly System.Timers.Timer timer = new System.Timers.Timer { AutoReset = false };
        readonly Random random = new Random();
        /// <summary>
        /// Number of urgent items at the front of the queue; new urgent items are inserted at this
        /// index.
        /// </summary>
        int urgent;

        public TelegramOutbox(Account account, int min, int max)
        {
            this.account = account;
            this.min = min;
            this.max = max;
            timer.Elapsed += OnTimerNextProcess;
        }

        public AppSettings Cfg => _ClientManager.cfg;

        /// <summary>
        /// Overwrites the account's outbox file with the whole queue, taking the lock so that
        /// concurrent adds cannot change it mid-serialization.
        /// </summary>
        public void SaveOutboxToSessionFile()
        {
            lock (queue)
                System.IO.File.WriteAllText($"{ChatM.PathSessions}Outbox{account.Code}-{account.Id}.json", Newtonsoft.Json.JsonConvert.SerializeObject(queue));
        }

        // The wait before the next item, in seconds: the idle, fast (urgent items) or normal interval, kept within the account's min and max.
        public void SetTimerNextProcess() {
            int from, to;
            lock (queue)
            {
                if (queue.Count == 0) { from = Cfg.IntervalIdleMin; to = Cfg.IntervalIdleMax; }
                else if (urgent > 0) { from = Cfg.IntervalFastMin; to = Cfg.IntervalFastMax; }
                else { from = Cfg.IntervalNormalMin; to = Cfg.IntervalNormalMax; }
            }
            // Random.Next excludes its upper bound, hence the +1. Max(from, to) keeps the range
            // valid when to is below from. For example, with a range of 5 to 8, min 10 and max 60,
            // a pick of 7 becomes 10.
            var seconds = Math.Min(Math.Max(random.Next(from, Math.Max(from, to) + 1), min), max);
            timer.Stop();
            // Timer.Interval must be positive, so a result of zero seconds or fewer becomes 1 ms.
            timer.Interval = Math.Max(1, seconds * 1000);
            timer.Start();
        }

        /// <summary>
        /// Per recipient, each non-empty message adds a text item and then each file adds a media
        /// item. For example, 2 recipients with 2 messages and 1 file give 6 items, with all of the
        /// first recipient's items coming first.
        /// </summary>
        public void AddMessage(List<IdPlus> SelectedIds, List<string> LstMessages, List<ObsalinFile> LstFiles, bool IsUrgent,
            long CampaigId = 0, long CampaignResultId = 0, long SenderAccountId = 0)
        {
            var items = new List<object>();
            foreach (var id in SelectedIds)
            {
                items.AddRange(LstMessages.Where(m => !string.IsNullOrEmpty(m)).Select(m => new TelegramSendMessage { ToId = $"{id.PeerId}", Message = m,
                    Options = new MessageSendOptions(Cfg), CampaigId = CampaigId, CampaignResultId = CampaignResultId, SenderAccountId = SenderAccountId }));
                items.AddRange(LstFiles.Select(f => new TelegramSendMedia { ToId = $"{id.PeerId}", Filename = f.Filename, Caption = f.Caption,
                    Options = new MessageSendOptions(Cfg) { caption = f.Caption }, CampaigId = CampaigId, CampaignResultId = CampaignResultId, SenderAccountId = SenderAccountId }));
            }
            lock (queue)
            {
                // For example, with [U1, N1] and urgent=1, adding urgent A and B gives [U1, A, B,
                // N1] and urgent=3.
                queue.InsertRange(IsUrgent ? urgent : queue.Count, items);
                if (IsUrgent) urgent += items.Count;
            }
            SaveOutboxToSessionFile();
            // Rearming immediately lets new urgent items switch to the fast interval.
            SetTimerNextProcess();
        }

        public async Task ProcessMessage()
        {
            object item;
            // The item is taken under the lock but sent outside it, so the lock is not held across
            // awaits.
            lock (queue)
            {
                if (queue.Count == 0) return;
                item = queue[0];
                queue.RemoveAt(0);
                // While urgent is positive, the head is always an urgent item.
                if (urgent > 0) urgent--;
            }
            if (item is TelegramSendMessage m)
            {
                await sendMessageBase(m.ToId, m.Message, null, m.Options, m.CampaigId, m.CampaignResultId, m.SenderAccountId);
            }
            else if (item is TelegramSendMedia f)
            {
                // The check is case-insensitive. Left avoids an exception on names shorter than
                // four characters.
                var media = f.Filename.ToLower().Left(4) == "http" ? await new MessageMedia().fromUrl(f.Filename) : await new MessageMedia().fromFilePath(f.Filename);
                await sendMessageBase(f.ToId, media, media.filename, f.Options, f.CampaigId, f.CampaignResultId, f.SenderAccountId, f.Filename);
            }
            SaveOutboxToSessionFile();
        }
        /// <summary>
        /// An async void event handler, so exceptions are caught and logged here instead of
        /// escaping.
        /// </summary>
        public async void OnTimerNextProcess(System.Object source, EventArgs e)
        {
            try
            {
                await ProcessMessage();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "TelegramOutbox: {Message}", ex.Message);
            }
            // Rearms the timer after both success and failure, so processing continues.
            SetTimerNextProcess();
        }
    }
}
