/*
 * Delivers one queued message to a Telegram contact, choosing the path by the message's Source
 * field. "Campaign" messages are handed to Program.Outbox and reported through RabbitAccountCRM
 * without being sent here. "BotpressCloud" messages carry a bot webhook payload as JSON, which is
 * turned into a media or text send prefixed with the matching account's bot name. Every other
 * source sends the stored body text and then each attachment, adding ListRabbit entries to
 * Program.ListPsnRbt along the way. A running step number records progress, so the single catch
 * can log how far processing got before it failed.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using Serilog;
using Serilog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Websocket.Client;


namespace ObveTra
{
    public partial class Program
    {
        /// <summary>
        /// Handles one message from start to finish. Any exception raised inside the try is logged
        /// with the current step number and not rethrown, so the caller gets no sign of failure.
        /// CRM reporting through RabbitAccountCRM happens only after sendMessageBase returns a
        /// result whose IsError is false. The one exception is the Campaign branch, which reports
        /// straight away.
        /// </summary>
        public async static Task OnTimerAntrian(RabbitMsg msg)
        {
            // Only the catch reads this progress marker. It rises as work advances, so the logged
            // number shows the last stage reached. For example, 19 means a media item was fetched
            // and the failure came from reading its mimetype or from a later step before the next
            // marker.
            int stepMsg = 0;
            // The option switches below read several flags from Program.Cfg, so it must not be
            // null. This line runs before the try, so it is not covered by the step logging.
            Program.Cfg ??= new AppSettings();
            try
            {
                // Assigned from msg.Detail. Its Body supplies the outgoing text for non-Botpress
                // sources and is reset to an empty string once that text has been handled.
                CampaignResult campaignResult;

                stepMsg = 3;

                // campaign is msg.Data. Its Id tags sends and CRM reports, its Attachment holds
                // the file list, and in the Botpress branch its Body holds the webhook JSON.
                var campaign = msg.Data;
                campaignResult = msg.Detail;

                var kont = msg.Contact;
                // Botpress contacts store the number as a dash-separated value, and only the fifth
                // segment is kept. For example, "a-b-c-d-628123" becomes "628123". A value with
                // fewer than five segments throws, and the catch logs it at step 3.
                if (msg.Source == "BotpressCloud") kont.Phone = kont.Phone.Split('-')[4];

                stepMsg = 5;
                // The body is wrapped in a one-element list because Outbox.AddMessage takes lists
                // of texts and contacts.
                List<string> bodyText = new List<string>
                {
                    campaignResult.Body
                };
                // Built from the same contact fields as telegramId below. Phone must parse as a
                // long, so any non-digit characters left after the Botpress split throw
                // FormatException, logged at step 5.
                List<IdPlus> kontak = new List<IdPlus>
                {
                    new IdPlus(long.Parse(kont.Phone),kont.Name,kont.ExtId,kont.Email,kont.Phone,kont.Username,kont.AccesHash)
                };

                // Stays empty when Attachment is empty, in which case the attachment send loop in
                // the last branch is skipped.
                List<ObsalinFile> attchFile = new List<ObsalinFile>();

                stepMsg = 6;

                // Receives one fixed marker string per attachment. The first marker becomes the
                // Pesan text of the attachment ListRabbit entry, and one marker is removed after
                // sending.
                List<string> arrayFile = new List<string>();

                // Attachment is a JSON array of UploadFile records. A null or empty string means
                // the message has no files.
                if (!string.IsNullOrEmpty(campaign.Attachment))
                {
                    stepMsg = 7;
                    // If the JSON is the literal null, lstFiles is null and the foreach below
                    // throws, which the catch logs at step 7.
                    UploadFile[] lstFiles = JsonConvert.DeserializeObject<UploadFile[]>(campaign.Attachment);
                    foreach (var file in lstFiles)
                    {
                        // The stored name is joined onto ChatM.Cfg.BaseUrl with a "file/" segment.
                        // For example, a base ending in "/" plus "a.pdf" gives base +
                        // "file/a.pdf". The send loop later fetches by URL only if that result
                        // starts with "http"; otherwise it treats it as a local path.
                        attchFile.Add(new ObsalinFile
                        {
                            Filename = ChatM.Cfg.BaseUrl + "file/" + file.Filename,
                            Caption = "",
                            Name = file.OriginalName
                        });

                        // One marker is added per file, so arrayFile.Count equals attchFile.Count
                        // after this loop.
                        arrayFile.Add("[-|<=telegram=>|-]");
                    }
                }

                // Every send in this method goes to telegramId. The Campaign branch reports its
                // numeric Id, while the other branches report its ExtId.
                IdPlus telegramId = new IdPlus(long.Parse(kont.Phone), kont.Name, kont.ExtId, kont.Email, kont.Phone, kont.Username, kont.AccesHash);


                stepMsg = 8;
                // Only the Campaign source reaches Outbox. Nothing is sent from this method on
                // this path, so no send result exists to check.
                if (msg.Source == "Campaign")
                {
                    string txtMsgSrc = "campaign";

                    // Passes the contact list, the single body text, the attachment list, a false
                    // flag, the campaign and result ids, and the processing user id.
                    Program.Outbox.AddMessage(kontak, bodyText, attchFile, false, campaign.Id, campaignResult.Id, campaignResult.ProcessBy);

                    // The rsmsg argument is null because no send happened. The recipient is the
                    // parsed phone number as a string, not ExtId as in the other branches.
                    Program.RabbitAccountCRM(telegramId.Id.ToString(), msg, Program.Account, campaign.Id, null, txtMsgSrc);

                }
                else if (msg.Source == "BotpressCloud")
                {
                    // The webhook JSON lives in msg.Data.Body. A null result or a null payload
                    // skips every send and CRM report without logging anything.
                    var payLoadData = JsonConvert.DeserializeObject<ChatManagerShared.ChatM.BotCloudWebhook>(msg.Data.Body);

                    if (payLoadData is not null)
                    {
                        if (payLoadData.payload is not null)
                        {

                            // Looks up the account whose AccountId matches PlatAccountId to get
                            // its BotName for text prefixes. If none matches, acc is null and any
                            // case that reads acc.BotName throws into the catch.
                            var acc = ChatManagerShared.ChatM.Accounts.Where(z => z.AccountId == msg.PlatAccountId).FirstOrDefault();

                            // This starting value is what the carousel case checks when it built
                            // no text and so made no send.
                            RsApi<TL.Message> rsmsg = new RsApi<TL.Message>();

                            // The webhook type picks how the payload is rendered. Each case sends
                            // only when its required payload fields are non-null. An unknown type
                            // is only logged as a warning.
                            switch (payLoadData.type)
                            {
                                case "image":
                                    // The image case fetches the media from imageUrl and sends it
                                    // with options chosen from the fetched item's mimetype, not
                                    // from the case name.
                                    if (payLoadData.payload.imageUrl != null)
                                    {
                                        MessageSendOptions sendOptions = new MessageSendOptions();
                                        string mediaUrl = payLoadData.payload.imageUrl.ToString();
                                        string? mediaType;
                                        // The item is downloaded from the URL with a null second
                                        // argument and an empty caption before its type can be
                                        // known.
                                        MessageMedia mediaItem = await new MessageMedia().fromUrl(mediaUrl, null, "");
                                        stepMsg = 19;
                                        // Only the major type before the slash is used. For
                                        // example, "image/png" gives "image". A mimetype with no
                                        // slash yields the whole string, and a null mimetype
                                        // throws at step 19.
                                        mediaType = mediaItem.mimetype.Split("/")[0];
                                        // Each branch below starts from IsSendMediaAsDocument and
                                        // then lets a type-specific flag replace document mode. A
                                        // prefix matching none of the five cases keeps the empty
                                        // MessageSendOptions created above.
                                        switch (mediaType)
                                        {
                                            case "image":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                // With both flags on, an image goes out as a
                                                // sticker: setting sticker true turns document mode
                                                // off.
                                                if (Program.Cfg.IsSendImageAsSticker)
                                                {
                                                    sendOptions.sendMediaAsSticker = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            // application and text prefixes only ever carry the
                                            // document flag. They have no alternative
                                            // presentation.
                                            case "application":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                break;
                                            case "text":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                break;
                                            // Voice mode, when enabled, replaces document mode for
                                            // audio.
                                            case "audio":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendAudioAsVoice)
                                                {
                                                    sendOptions.sendAudioAsVoice = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            // The gif check runs after the sticker check, so gif
                                            // wins. With IsSendVideoAsSticker and IsSendVideoAsGif
                                            // both true, the result is sendVideoAsGif true,
                                            // sticker false, document false.
                                            case "video":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendVideoAsSticker)
                                                {
                                                    sendOptions.sendMediaAsSticker = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }

                                                if (Program.Cfg.IsSendVideoAsGif)
                                                {
                                                    sendOptions.sendVideoAsGif = true;
                                                    sendOptions.sendMediaAsSticker = false;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                        }
                                        // Sent with an empty third argument and zero ids. The
                                        // original URL is passed so the send can record where the
                                        // media came from.
                                        rsmsg = await sendMessageBase(telegramId, mediaItem, "", sendOptions, 0, 0, msg.Detail.ProcessBy, mediaUrl);
                                        // Unlike the text cases, the media cases leave
                                        // msg.Data.Body and msg.Detail.Body unchanged, so the CRM
                                        // report carries the original webhook JSON as its body.
                                        if (!rsmsg.IsError)
                                        {
                                            string txtMsgSrc = "inbox";
                                            Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, 0, rsmsg, txtMsgSrc);
                                        }
                                    }
                                    break;
                                // Audio uses the same fetch-and-map steps as image. Because
                                // mapping follows the fetched mimetype, an audioUrl that serves an
                                // image is sent with image options.
                                case "audio":
                                    if (payLoadData.payload.audioUrl != null)
                                    {
                                        MessageSendOptions sendOptions = new MessageSendOptions();
                                        string mediaUrl = payLoadData.payload.audioUrl.ToString();
                                        string? mediaType;
                                        MessageMedia mediaItem = await new MessageMedia().fromUrl(mediaUrl, null, "");
                                        stepMsg = 19;
                                        // Same major-type extraction as in the image case. The
                                        // step marker is again set to 19 just before it.
                                        mediaType = mediaItem.mimetype.Split("/")[0];
                                        switch (mediaType)
                                        {
                                            case "image":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendImageAsSticker)
                                                {
                                                    sendOptions.sendMediaAsSticker = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            case "application":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                break;
                                            case "text":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                break;
                                            // Voice mode for audio here follows the same rule as
                                            // in the image case: it switches document mode off.
                                            case "audio":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendAudioAsVoice)
                                                {
                                                    sendOptions.sendAudioAsVoice = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            case "video":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendVideoAsSticker)
                                                {
                                                    sendOptions.sendMediaAsSticker = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }

                                                // Same ordering as before: the gif flag, checked
                                                // last, clears the sticker and document flags.
                                                if (Program.Cfg.IsSendVideoAsGif)
                                                {
                                                    sendOptions.sendVideoAsGif = true;
                                                    sendOptions.sendMediaAsSticker = false;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                        }
                                        // The send call and the success-only CRM report repeat the
                                        // image case exactly, with an empty third argument.
                                        rsmsg = await sendMessageBase(telegramId, mediaItem, "", sendOptions, 0, 0, msg.Detail.ProcessBy, mediaUrl);
                                        if (!rsmsg.IsError)
                                        {
                                            string txtMsgSrc = "inbox";
                                            Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, 0, rsmsg, txtMsgSrc);
                                        }
                                    }
                                    break;
                                // The video case reads videoUrl. Mapping still depends only on the
                                // fetched mimetype, not on the webhook type.
                                case "video":
                                    if (payLoadData.payload.videoUrl != null)
                                    {
                                        MessageSendOptions sendOptions = new MessageSendOptions();
                                        string mediaUrl = payLoadData.payload.videoUrl.ToString();
                                        string? mediaType;
                                        MessageMedia mediaItem = await new MessageMedia().fromUrl(mediaUrl, null, "");
                                        stepMsg = 19;
                                        // An unmatched major type leaves sendOptions as the empty
                                        // instance from the start of this block.
                                        mediaType = mediaItem.mimetype.Split("/")[0];
                                        switch (mediaType)
                                        {
                                            case "image":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendImageAsSticker)
                                                {
                                                    sendOptions.sendMediaAsSticker = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            case "application":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                break;
                                            case "text":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                break;
                                            case "audio":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendAudioAsVoice)
                                                {
                                                    sendOptions.sendAudioAsVoice = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            case "video":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendVideoAsSticker)
                                                {
                                                    sendOptions.sendMediaAsSticker = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }

                                                if (Program.Cfg.IsSendVideoAsGif)
                                                {
                                                    sendOptions.sendVideoAsGif = true;
                                                    sendOptions.sendMediaAsSticker = false;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                        }
                                        // Sent and reported just like the image and audio cases.
                                        // No bot-name prefix is added to media sends.
                                        rsmsg = await sendMessageBase(telegramId, mediaItem, "", sendOptions, 0, 0, msg.Detail.ProcessBy, mediaUrl);
                                        if (!rsmsg.IsError)
                                        {
                                            string txtMsgSrc = "inbox";
                                            Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, 0, rsmsg, txtMsgSrc);
                                        }
                                    }
                                    break;
                                // The file case also requires a title, which is passed to
                                // sendMessageBase as the third argument where the other media
                                // cases pass an empty string.
                                case "file":
                                    if (payLoadData.payload.fileUrl != null && payLoadData.payload.title != null)
                                    {
                                        MessageSendOptions sendOptions = new MessageSendOptions();
                                        string mediaUrl = payLoadData.payload.fileUrl.ToString();
                                        string mediaTitle = payLoadData.payload.title.ToString();
                                        string? mediaType;
                                        MessageMedia mediaItem = await new MessageMedia().fromUrl(mediaUrl, null, "");
                                        stepMsg = 19;
                                        // The file's mimetype decides its options, so a file that
                                        // is an image can go out as a sticker when that flag is
                                        // on.
                                        mediaType = mediaItem.mimetype.Split("/")[0];
                                        switch (mediaType)
                                        {
                                            case "image":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendImageAsSticker)
                                                {
                                                    sendOptions.sendMediaAsSticker = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            case "application":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                break;
                                            case "text":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                break;
                                            case "audio":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendAudioAsVoice)
                                                {
                                                    sendOptions.sendAudioAsVoice = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            case "video":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendVideoAsSticker)
                                                {
                                                    sendOptions.sendMediaAsSticker = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }

                                                if (Program.Cfg.IsSendVideoAsGif)
                                                {
                                                    sendOptions.sendVideoAsGif = true;
                                                    sendOptions.sendMediaAsSticker = false;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                        }
                                        // mediaTitle takes the third argument position that the
                                        // other media cases leave empty.
                                        rsmsg = await sendMessageBase(telegramId, mediaItem, mediaTitle, sendOptions, 0, 0, msg.Detail.ProcessBy, mediaUrl);
                                        if (!rsmsg.IsError)
                                        {
                                            string txtMsgSrc = "inbox";
                                            Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, 0, rsmsg, txtMsgSrc);
                                        }
                                    }
                                    break;
                                // A carousel is flattened into one text message. Each item adds a
                                // dash-led title line, a subtitle line and an image URL line, and
                                // items are separated by a blank line.
                                case "carousel":
                                    if (payLoadData.payload.items != null)
                                    {
                                        string bodyTxt = "";
                                        string items = "";
                                        // Items are dynamic JSON values. Two items A and B give "-
                                        // A\nsubA\nurlA\n" + "\n" + "- B\nsubB\nurlB\n", since the
                                        // "\n" separator is added only when bodyTxt is already
                                        // non-empty.
                                        foreach (dynamic m in payLoadData.payload.items)
                                        {
                                            items = "- " + m.title.ToString() + "\n" + m.subtitle.ToString() + "\n" + m.imageUrl.ToString() + "\n" + "";
                                            bodyTxt += bodyTxt == "" ? items : "\n" + items;
                                        }

                                        // With no items the text stays empty and no send is made,
                                        // so the check below reads rsmsg's starting value.
                                        if (bodyTxt != "")
                                        {
                                            // The bot name and a newline come before the listing,
                                            // and no media options are passed. The processing user
                                            // comes from campaignResult, which is the same source
                                            // as msg.Detail in the media cases.
                                            rsmsg = await sendMessageBase(telegramId, acc.BotName + ": " + "\n" + bodyTxt, null, null, 0, 0, campaignResult.ProcessBy);

                                        }

                                        if (!rsmsg.IsError)
                                        {
                                            // The message bodies are rewritten to the exact text
                                            // sent, so the CRM report shows the bot reply instead
                                            // of the webhook JSON.
                                            msg.Data.Body = acc.BotName + ": " + "\n" + bodyTxt;

                                            msg.Detail.Body = acc.BotName + ": " + "\n" + bodyTxt;

                                            string txtMsgSrc = "inbox";
                                            Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, 0, rsmsg, txtMsgSrc);
                                        }
                                    }
                                    break;
                                // A card is sent only as its image. Any other card fields are not
                                // read here.
                                case "card":
                                    if (payLoadData.payload.imageUrl != null)
                                    {
                                        MessageSendOptions sendOptions = new MessageSendOptions();
                                        string mediaUrl = payLoadData.payload.imageUrl.ToString();
                                        string? mediaType;
                                        MessageMedia mediaItem = await new MessageMedia().fromUrl(mediaUrl, null, "");
                                        stepMsg = 19;
                                        // The card image is mapped like any other fetched media,
                                        // so a card imageUrl serving a video follows the video
                                        // rules.
                                        mediaType = mediaItem.mimetype.Split("/")[0];
                                        switch (mediaType)
                                        {
                                            case "image":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendImageAsSticker)
                                                {
                                                    sendOptions.sendMediaAsSticker = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            case "application":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                break;
                                            case "text":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                break;
                                            case "audio":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendAudioAsVoice)
                                                {
                                                    sendOptions.sendAudioAsVoice = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                            case "video":
                                                sendOptions = new MessageSendOptions()
                                                {
                                                    sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                                };
                                                if (Program.Cfg.IsSendVideoAsSticker)
                                                {
                                                    sendOptions.sendMediaAsSticker = true;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }

                                                if (Program.Cfg.IsSendVideoAsGif)
                                                {
                                                    sendOptions.sendVideoAsGif = true;
                                                    sendOptions.sendMediaAsSticker = false;
                                                    sendOptions.sendMediaAsDocument = false;
                                                }
                                                break;
                                        }
                                        // The send and the success-only report are the same as in
                                        // the image case, with the bodies left unchanged.
                                        rsmsg = await sendMessageBase(telegramId, mediaItem, "", sendOptions, 0, 0, msg.Detail.ProcessBy, mediaUrl);
                                        if (!rsmsg.IsError)
                                        {
                                            string txtMsgSrc = "inbox";
                                            Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, 0, rsmsg, txtMsgSrc);
                                        }
                                    }
                                    break;
                                // address is required to be non-null, but only latitude and
                                // longitude go into the sent text.
                                case "location":
                                    if (payLoadData.payload.address != null && payLoadData.payload.latitude != null && payLoadData.payload.longitude != null)
                                    {
                                        // A map link template: {0} takes the latitude and {1} the
                                        // longitude, and the zoom level is fixed at 20.
                                        string url = "https://maps.google.com/maps?q={0},{1}&z=20";
                                        string bodyTxt = string.Format(url, payLoadData.payload.latitude.ToString(), payLoadData.payload.longitude.ToString());

                                        // Sent as plain text with the bot-name prefix, like the
                                        // other text cases.
                                        rsmsg = await sendMessageBase(telegramId, acc.BotName + ": " + bodyTxt, null, null, 0, 0, campaignResult.ProcessBy);

                                        if (!rsmsg.IsError)
                                        {
                                            // Both bodies get the same bot-prefixed link that was
                                            // sent, so the CRM report matches the delivered
                                            // message.
                                            msg.Data.Body = acc.BotName + ": " + bodyTxt;

                                            msg.Detail.Body = acc.BotName + ": " + bodyTxt;

                                            string txtMsgSrc = "inbox";
                                            Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, 0, rsmsg, txtMsgSrc);
                                        }

                                    }
                                    break;
                                // Options are rendered as text lines, one per option: a dash and
                                // its label, then an indented line quoting its value. For example,
                                // label "Yes" and value "1" give "- Yes\n    ketik \"1\"".
                                case "choice":
                                    if (payLoadData.payload.options != null)
                                    {
                                        string bodyQuest = "";
                                        string choice = "";
                                        foreach (dynamic m in payLoadData.payload.options)
                                        {
                                            choice = "- " + m.label.ToString() + "\n" + $"    ketik \"{m.value.ToString()}\"";
                                            bodyQuest += bodyQuest == "" ? choice : "\n" + choice;
                                        }

                                        // The payload's text field is read only inside this check.
                                        // If no options render, nothing is sent and nothing is
                                        // reported.
                                        if (bodyQuest != "")
                                        {
                                            // The sent text is the bot name, the prompt text, a
                                            // newline, and then the option lines.
                                            rsmsg = await sendMessageBase(telegramId, acc.BotName + ": " + payLoadData.payload.text.ToString() + "\n" + bodyQuest, null, null, 0, 0, campaignResult.ProcessBy);

                                            if (!rsmsg.IsError)
                                            {
                                                // The stored body holds only the prompt text,
                                                // without the option list, so the CRM report differs
                                                // from what the contact saw.
                                                msg.Data.Body = acc.BotName + ": " + payLoadData.payload.text.ToString();

                                                msg.Detail.Body = acc.BotName + ": " + payLoadData.payload.text.ToString();

                                                string txtMsgSrc = "inbox";
                                                Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, 0, rsmsg, txtMsgSrc);
                                            }
                                        }
                                    }
                                    break;
                                // A dropdown is rendered exactly like a choice, because the
                                // messaging channel here has only plain text to show it with.
                                case "dropdown":
                                    if (payLoadData.payload.options != null)
                                    {
                                        string bodyQuest = "";
                                        string choice = "";
                                        foreach (dynamic m in payLoadData.payload.options)
                                        {
                                            choice = "- " + m.label.ToString() + "\n" + $"    ketik \"{m.value.ToString()}\"";
                                            bodyQuest += bodyQuest == "" ? choice : "\n" + choice;
                                        }


                                        if (bodyQuest != "")
                                        {
                                            rsmsg = await sendMessageBase(telegramId, acc.BotName + ": " + payLoadData.payload.text.ToString() + "\n" + bodyQuest, null, null, 0, 0, campaignResult.ProcessBy);

                                            if (!rsmsg.IsError)
                                            {
                                                // As with choice, only the prompt text is written
                                                // back for the CRM report.
                                                msg.Data.Body = acc.BotName + ": " + payLoadData.payload.text.ToString();

                                                msg.Detail.Body = acc.BotName + ": " + payLoadData.payload.text.ToString();

                                                string txtMsgSrc = "inbox";
                                                Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, 0, rsmsg, txtMsgSrc);
                                            }
                                        }
                                    }
                                    break;
                                // A plain bot reply: the bot name prefix, a colon and the payload
                                // text.
                                case "text":
                                    if (payLoadData.payload.text != null)
                                    {
                                        rsmsg = await sendMessageBase(telegramId, acc.BotName + ": " + payLoadData.payload.text.ToString(), null, null, 0, 0, campaignResult.ProcessBy);

                                        if (!rsmsg.IsError)
                                        {
                                            // Both bodies are overwritten with the prefixed reply
                                            // before reporting, as in the other text-producing
                                            // cases.
                                            msg.Data.Body = acc.BotName + ": " + payLoadData.payload.text.ToString();

                                            msg.Detail.Body = acc.BotName + ": " + payLoadData.payload.text.ToString();

                                            string txtMsgSrc = "inbox";
                                            Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, 0, rsmsg, txtMsgSrc);
                                        }

                                    }
                                    break;
                                default:
                                    // Unknown types are logged but not sent. No CRM report
                                    // follows, and the method ends normally.
                                    Serilog.Log.Warning(string.Concat("ProcessMessage -> BotpressCloud -> ", payLoadData.type, " not found in case"));
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // This branch covers every source other than Campaign and BotpressCloud. The
                    // dariCRM flag on the ListRabbit entries is true only when the source is
                    // "OutboxCRM".
                    stepMsg = 12;
                    // A ListRabbit entry is recorded before the send, and only when there is body
                    // text. It records the target, the processing user, the Note (or "0" when Note
                    // is null) as the agent, and the campaign id.
                    if (campaignResult.Body != "")
                        Program.ListPsnRbt.Add(new ListRabbit { IdTo = msg.ToId, IdFrom = msg.Detail.ProcessBy.ToString(), IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note, IdPesan = campaign.Id, Pesan = campaignResult.Body == "" ? arrayFile.FirstOrDefault() : campaignResult.Body, dariCRM = msg.Source == "OutboxCRM" });

                    // Text goes first, and any attachments follow after Body has been cleared.
                    if (campaignResult.Body != "")
                    {
                        stepMsg = 14;
                        // The BodyType value 9 is passed as a boolean both to the send and to the
                        // CRM report. msg.Data.Name is passed as the last argument.
                        RsApi<TL.Message> rslb = await sendMessageBase(telegramId, campaignResult.Body, null, null, campaign.Id, 0, campaignResult.ProcessBy, "", campaignResult.BodyType == 9, msg.Data.Name);
                        if (!rslb.IsError)
                        {
                            string txtMsgSrc = "inbox";
                            Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, campaign.Id, rslb, txtMsgSrc, campaignResult.BodyType == 9);
                            // The log names the recipient by ToName, falling back to ToId when
                            // ToName is null.
                            Serilog.Log.Information(string.Concat("Send message to: ", msg.ToName ?? msg.ToId, " - ", campaignResult.Body));
                        }

                        stepMsg = 16;
                        // Clearing Body is what lets the attachment block below run after a text
                        // send. The reset happens whether or not the send succeeded.
                        campaignResult.Body = ""; // reset bodytext
                    }

                    // This object is shared across the loop. A file whose major type matches no
                    // case reuses the previous file's options, with only the caption replaced.
                    MessageSendOptions sendOptions = new MessageSendOptions();

                    // By this point Body is always empty, either because it was empty to begin
                    // with or because it was just reset, so the block runs whenever at least one
                    // attachment exists.
                    if (attchFile.Count() > 0 && campaignResult.Body == "")
                    {
                        // One entry covers the whole batch. Its Pesan is the first marker rather
                        // than any file name.
                        Program.ListPsnRbt.Add(new ListRabbit { IdTo = msg.ToId, IdFrom = msg.Detail.ProcessBy.ToString(), IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note, IdPesan = campaign.Id, Pesan = arrayFile.FirstOrDefault(), dariCRM = msg.Source == "OutboxCRM" });

                        stepMsg = 17;
                        foreach (var file in attchFile)
                        {
                            stepMsg = 18;
                            MessageMedia item = new MessageMedia();
                            string? mediaType;
                            // The lower-cased four-character prefix check matches both http and
                            // https. Anything else is loaded from the local file system.
                            if (StringHelper.Left(file.Filename.ToLower(), 4) == "http")
                            {
                                item = await new MessageMedia().fromUrl(file.Filename, null, file.Caption);
                            }
                            else
                            {
                                item = await new MessageMedia().fromFilePath(file.Filename);
                            }

                            stepMsg = 19;
                            mediaType = item.mimetype.Split("/")[0];
                            switch (mediaType)
                            {
                                case "image":
                                    sendOptions = new MessageSendOptions()
                                    {
                                        sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                    };
                                    if (Program.Cfg.IsSendImageAsSticker)
                                    {
                                        sendOptions.sendMediaAsSticker = true;
                                        sendOptions.sendMediaAsDocument = false;
                                    }
                                    break;
                                case "application":
                                    sendOptions = new MessageSendOptions()
                                    {
                                        sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                    };
                                    break;
                                case "text":
                                    sendOptions = new MessageSendOptions()
                                    {
                                        sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                    };
                                    break;
                                case "audio":
                                    sendOptions = new MessageSendOptions()
                                    {
                                        sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                    };
                                    if (Program.Cfg.IsSendAudioAsVoice)
                                    {
                                        sendOptions.sendAudioAsVoice = true;
                                        sendOptions.sendMediaAsDocument = false;
                                    }
                                    break;
                                case "video":
                                    sendOptions = new MessageSendOptions()
                                    {
                                        sendMediaAsDocument = Program.Cfg.IsSendMediaAsDocument
                                    };
                                    if (Program.Cfg.IsSendVideoAsSticker)
                                    {
                                        sendOptions.sendMediaAsSticker = true;
                                        sendOptions.sendMediaAsDocument = false;
                                    }

                                    if (Program.Cfg.IsSendVideoAsGif)
                                    {
                                        sendOptions.sendVideoAsGif = true;
                                        sendOptions.sendMediaAsSticker = false;
                                        sendOptions.sendMediaAsDocument = false;
                                    }
                                    break;
                            }
                            // The caption is applied after the type switch so that it holds for
                            // every type, including unmatched ones. Captions built from the
                            // attachment JSON are empty strings.
                            sendOptions.caption = file.Caption;

                            stepMsg = 20;

                            // The send passes OriginalName as the name, the data and detail ids,
                            // and the filename as the source. The boolean is fixed to false here,
                            // unlike the BodyType check used for text.
                            RsApi<TL.Message> rsmsg = await sendMessageBase(telegramId, item, file.Name, sendOptions, msg.Data.Id, msg.Detail.Id, msg.Detail.ProcessBy, file.Filename, false, msg.Data.Name);
                            if (!rsmsg.IsError)
                            {
                                string txtMsgSrc = "inbox";
                                // Each file is reported to the CRM on its own after a successful
                                // send. A failed file is skipped, and the loop carries on with the
                                // rest.
                                Program.RabbitAccountCRM(telegramId.ExtId, msg, Program.Account, campaign.Id, rsmsg, txtMsgSrc, false);
                            }
                        }
                    }

                    // Only one marker is removed, however many files were sent. The list is local,
                    // so the change is gone when the method returns.
                    if (arrayFile.Count > 0)
                    {
                        stepMsg = 21;
                        arrayFile.Remove(arrayFile.FirstOrDefault());

                    }
                }
            }
            catch (Exception e)
            {
                // Every failure in the try ends here. The message is dropped, and only the step
                // number and the exception message are logged.
                Log.Error($"OnTimerAntrian step {stepMsg}: {e.Message}", "Error");
            }
        }
    }
}
