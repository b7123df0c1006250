/*
 * Sends one outgoing message, choosing the media, location or text sender from the content's
 * runtime type and the location flag. When campaign identifiers are given, it reports the outcome
 * to a broadcast campaign. Exceptions are caught, logged with the last step reached and reported
 * as failed. The result object stays freshly constructed if the exception came before a sender
 * assigned it.
 */
using ChatManagerShared;
using WTelegram;
using RestSharp;
using TL;
using MessageMedia = TL.MessageMedia;
using User = ChatManagerShared.ChatM.User;
using Newtonsoft.Json;
using QuoteProperty = ChatManagerShared.ChatM.QuoteProperty;
using Serilog;

namespace ObveTra
{
    public partial class Program
    {
        static async Task<RsApi<Message>> sendMessageBase(IdPlus To, dynamic content, string OriName, MessageSendOptions options, long CampaignId = 0, long CampaignResultId = 0, string urlPath = null, bool isLocation = false, string IdAlias = null)
        {
            // Tracks progress so the error log shows how far the method got before an exception.
            int step = 0;
            var rs = new RsApi<Message>();
            try
            {
                step = 1;
                // A null options argument falls back to defaults built from Cfg.
                if (options == null) options = new MessageSendOptions(Cfg);
                step = 2;
                // Copies the options into a fresh object and turns an empty caption or
                // quoted-message id into null so it counts as absent; only the media branch
                // receives this copy.
                var sendOptions = new MessageSendOptions(null)
                {
                    linkPreview = options.linkPreview,
                    sendAudioAsVoice = options.sendAudioAsVoice,
                    sendVideoAsGif = options.sendVideoAsGif,
                    sendMediaAsSticker = options.sendMediaAsSticker,
                    sendMediaAsDocument = options.sendMediaAsDocument,
                    parseVCards = options.parseVCards,
                    caption = string.IsNullOrEmpty(options.caption) ? null : options.caption,
                    quotedMessageId = string.IsNullOrEmpty(options.quotedMessageId) ? null : options.quotedMessageId,
                    mentions = options.mentions,
                    sendSeen = options.sendSeen,
                    stickerName = options.stickerName,
                    stickerAuthor = options.stickerAuthor,
                    stickerCategories = options.stickerCategories
                };
                step = 3;
                var sendSeen = !options.sendSeen.HasValue ? true : options.sendSeen;
                step = 4;

                // Media is tested first, so media content is sent as media even when isLocation is
                // true; because content is dynamic, the sender overloads are resolved at run time.
                if (content is MessageMedia || content is MessageMediaShared)
                {
                    rs = await SendMessageMedia(To, content, OriName, sendOptions, 0, 0, Account.Id, IdAlias);
                }
                else if (isLocation)
                {
                    rs = await SendLocation(To, content, IdAlias: IdAlias);
                }
                else
                {
                    rs = await SendText(To, content, IdAlias: IdAlias);
                }
                // Reporting needs both campaign ids to be nonzero, and the status is Sent only
                // when the result has no error message.
                if (CampaignId != 0 && CampaignResultId != 0)
                {
                    await new Api().ReportBroadcastCampaign(CampaignId, CampaignResultId, Account.Id, rs.ErrMessage == null ? "Sent" : "Failed", rs.ErrMessage ?? "");
                }
            }
            catch (Exception ex)
            {
                if (CampaignId != 0 && CampaignResultId != 0)
                {
                    await new Api().ReportBroadcastCampaign(CampaignId, CampaignResultId, Account.Id, "Failed", ex.Message);
                }
                Log.Error(ex, $"sendMessageBase '{To}' step {step}: {ex.Message}");
            }
            return rs;
        }
    }
}
