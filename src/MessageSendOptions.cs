using Newtonsoft.Json;
using System.Collections.Generic;
using TL;

namespace ObveTra
{
    public class MessageSendOptions
    {
        public bool? linkPreview { get; set; } = true;
        public bool? sendAudioAsVoice { get; set; } = false;
        public bool? sendVideoAsGif { get; set; } = false;
        public bool? sendMediaAsSticker { get; set; } = false;
        public bool? sendMediaAsDocument { get; set; } = false;
        public bool? parseVCards { get; set; } = true;
        public string caption { get; set; } = null;
        public string quotedMessageId { get; set; } = null;
        public List<Contact> mentions { get; set; } = null;
        public bool? sendSeen { get; set; } = true;
        public string stickerAuthor { get; set; } = null;
        public string stickerName { get; set; } = null;
        public List<string> stickerCategories { get; set; } = null;
        public MessageMedia media { get; set; } = null;
        public object extra { get; set; } = null;


        public List<string> mentionedJidList { get; set; } = new List<string>();

        public MessageMedia attachment { get; set; } = null;
        public Microsoft.CodeAnalysis.Location location { get; set; } = null;

        public object contactCard { get; set; } = null;

        public List<object> contactCardList { get; set; } = null;

        public bool? sendVideoAsSticker { get; set; } = null;

        public long MessageId { get; set; }

        /// <summary>
        /// Without settings the defaults stand: link preview, vCard parsing and send-seen on, every
        /// media mode off, and sendVideoAsSticker null. With settings, the five media flags
        /// overwrite those defaults.
        /// </summary>
        public MessageSendOptions(AppSettings x = null)
        {
            if (x != null)
            {
                sendMediaAsDocument = x.IsSendMediaAsDocument;
                sendMediaAsSticker = x.IsSendImageAsSticker;
                sendAudioAsVoice = x.IsSendAudioAsVoice;
                sendVideoAsSticker = x.IsSendVideoAsSticker;
                sendVideoAsGif = x.IsSendVideoAsGif;
            }
        }
    }

}
