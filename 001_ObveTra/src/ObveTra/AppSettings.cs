using Newtonsoft.Json;

namespace ObveTra
{
    public class AppSettings
    {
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
    }
}
