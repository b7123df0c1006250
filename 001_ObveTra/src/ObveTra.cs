using ChatManagerShared;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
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
    }

    public partial class ApiHelper
    {
        public class UploadFileToMyObsalinResponse
        {
            public bool IsError { get; set; }
            public string Error { get; set; }
            public object Data { get; set; }
        }

        public class UploadFileToMyObsalinRequest
        {
            public string mimetype { get; set; }
            public string data { get; set; }
            public string filename { get; set; }
        }

        public async Task<string> Base64ToMyObsalinFileAsync(string resource, string mimetype, string data, string filename, bool CheckAccessDenied = true)
        {
            var req = new UploadFileToMyObsalinRequest()
            {
                mimetype = mimetype,
                data = data,
                filename = filename
            };
            var req2 = JsonSerializer.Serialize(req);
            var response2 = ObsalinRequest("uploadbase64", req2, true, CheckAccessDenied);
            var res = ReadJson<RsApi<FilesModel>>(response2);
            if (res == null || res.IsError) return null;
            var uri = new Uri(res.Data.url, UriKind.Relative);
            return uri.OriginalString;
        }
    }

    public class MessageSendOptions
    {
        public bool? linkPreview { get; set; }
        public bool? sendAudioAsVoice { get; set; }
        public bool? sendVideoAsGif { get; set; }
        public bool? sendMediaAsSticker { get; set; }
        public bool? sendMediaAsDocument { get; set; }
        public bool? parseVCards { get; set; }
        public string caption { get; set; }
        public string quotedMessageId { get; set; }
        public List<TL.Contact> mentions { get; set; }
        public bool? sendSeen { get; set; }
        public string stickerAuthor { get; set; }
        public string stickerName { get; set; }
        public List<string> stickerCategories { get; set; }
        public MessageMedia media { get; set; }
        public dynamic extra { get; set; }
        public List<string> mentionedJidList { get; set; }
        public MessageMedia attachment { get; set; }
        public Microsoft.CodeAnalysis.Location location { get; set; }
        public dynamic contactCard { get; set; }
        public List<dynamic> contactCardList { get; set; }
        public bool? sendVideoAsSticker { get; set; }
    }

    public class TelegramSession
    {
        public string apiId { get; set; }
        public string apiHash { get; set; }
        public string otp { get; set; }
        public string password { get; set; }
        public byte[] sessionData { get; set; }
    }

    public class Pluginsession
    {
        public Int64 Id { set; get; }
        public String Tool { set; get; }
        public Int64 AccountId { set; get; }
        public dynamic Data { set; get; }
    }

    public partial class TelegramOutbox
    {
        public SendMessageBase sendMessageBase;
        public delegate Task<RsApi<TL.Message>> SendMessageBase(IdPlus To, dynamic content, string OriName, MessageSendOptions options = null, 
            long CampaigId = 0, long CampaignResultId = 0, long SenderAccountId = 0, string urlPath = "", bool isLocation = false, string IdAlias = null);
        public class TelegramSendMessage
        {
            public string ToId { get; set; }
            public string Message { get; set; }
            public MessageSendOptions Options { get; set; }
        }

        public class TelegramSendMedia
        {
            public string ToId { get; set; }
            public string Filename { get; set; }
            public string? Caption { get; set; }
            public MessageSendOptions Options { get; set; }
        }

        public AppSettings Cfg => _ClientManager.cfg;

        public void SaveOutboxToSessionFile()
        {
        }

        public void SetTimerNextProcess() {

        }

        public void AddMessage(List<IdPlus> SelectedIds, List<string> LstMessages, List<ObsalinFile> LstFiles, bool IsUrgent,
            long CampaigId = 0, long CampaignResultId = 0, long SenderAccountId = 0)
        {

        }

        public async Task ProcessMessage()
        {
            
        }
        public async void OnTimerNextProcess(System.Object source, EventArgs e)
        {
            
        }
    }
}
