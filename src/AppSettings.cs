/*
 * Holds settings as plain get/set properties: minimum and maximum pairs for three interval tiers,
 * flags for loading and for how media is sent, and connection, folder and log strings. The class
 * has no logic and no serializer attributes, so values keep their property names as keys when read
 * or written as JSON.
 */
using Newtonsoft.Json;

namespace ObveTra
{
    public class AppSettings
    {
        /// <summary>
        /// The idle, normal and fast tiers each carry a lower and upper bound, and the class stores
        /// them exactly as given.
        /// </summary>
        public int IntervalIdleMin { get; set; }
        public int IntervalIdleMax { get; set; }
        public int IntervalNormalMin { get; set; }
        public int IntervalNormalMax { get; set; }
        public int IntervalFastMin { get; set; }
        public int IntervalFastMax { get; set; }
        
        public bool IsLoadImage { get; set; }
        public bool IsLoadBrowser { get; set; }

        public bool IsSendMediaAsDocument { get; set; }
        public bool IsSendImageAsSticker { get; set; }

        public bool IsSendAudioAsVoice { get; set; }

        public bool IsSendVideoAsSticker { get; set; }
        public bool IsSendVideoAsGif { get; set; }

        public int ObsalinPort { get; set; }
        public string TipeConnect { get; set; }
        public string TurlRemote { get; set; }
        public string TurlObsalin { get; set; }
        public bool IsCryptID { get; set; }
        public string FolderSess { get; set; }
        public string SendLogCampaignStatus { get; set; }
        public string SendMessLog { get; set; }
    }
}
