/*
 * Sends a campaign message from one of the account clients in `clients`, chosen by sender account
 * id, either as text or as an uploaded photo. For a photo, it resolves the file path, writes the
 * dialog list to the console, gets the recipient's access hash, uploads and sends the photo, then
 * finds the sent message in whichever update shape comes back. The message id, or null if any step
 * throws, goes to websocketReply together with the campaign id.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;



using System.Collections.Generic;
using TL;
using WTelegram;

using Serilog;

using Serilog.Events;
using RestSharp;
using ChatManagerShared;
using Newtonsoft.Json.Linq;

namespace ObveTra
{
    public partial class Program
    {
          /// <summary>
          /// accountId and to go through long.Parse, so a non-numeric value throws here before
          /// anything is sent. Any tipe other than "text" or "image" does nothing. For images,
          /// media is passed both as content and as urlPath, the file name under Files.
          /// </summary>
          public async static System.Threading.Tasks.Task Send(string accountId, string to, dynamic media,string caption, string tipe, long campaignId, long campaignResultId)
          {
            if (tipe == "text")
            {
                await SendText(new IdPlus() { Id = long.Parse(to) }, media, campaignId, campaignResultId, long.Parse(accountId));
            }

             if(tipe == "image")
             {
                 await SendMessageMedia(new IdPlus() { Id = long.Parse(to) }, media, caption, null, campaignId, campaignResultId, long.Parse(accountId), urlPath: media);
             }
        }
        static async Task<RsApi<TL.Message>> SendMessageMedia(IdPlus To, object content, string OriName, MessageSendOptions options, long CampaignId, long CampaignResultId, long SenderAccountId, string urlPath = "", bool isLocation = false, string IdAlias = "")
        {
            try
            {

                 var basePath = System.AppDomain.CurrentDomain.BaseDirectory;
                 // Combining with "../../../" climbs three folders: a base of
                 // /app/bin/Debug/net6.0/ becomes /app/, so a urlPath of a.jpg gives
                 // /app//Files/a.jpg.
                 basePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, @"../../../"));
                 var path = basePath + "/Files/" + urlPath;

                // The dictionary indexer throws KeyNotFoundException for an unknown account; the
                // catch below turns that into a null reply.
                WTelegram.Client client = clients[SenderAccountId];

                var contacts = await client.Contacts_GetContactIDs();

                var msgs = await client.Messages_GetAllDialogs();

                var chats = msgs.chats.Values;
                var channels = new Dictionary<long, TL.Channel>(); // chat_id -> Channel


                foreach (var chat in chats)
                {
                    if (chat is TL.Channel channel)
                    {
                        if (channel.IsChannel) continue;
                        // An inactive channel is fetched again through Channels_GetChannels, and
                        // it is skipped only if the refreshed copy is still inactive.
                        if (!channel.IsActive)
                        {
                            var fullChannel = await client.Channels_GetChannels(channel);
                            channel = (fullChannel.chats[channel.ID] as TL.Channel);
                            if (!channel.IsActive) continue;
                        }
                        channels[channel.ID] = channel;

                        if (channel.IsChannel && !(channel.flags.HasFlag(TL.Channel.Flags.broadcast)))
                            Console.WriteLine(string.Format("{0} {1:X} {2}", channel.ID, channel.access_hash, channel.Title));
                    }
                    else if (chat is not TL.Channel && chat.IsActive)
                        Console.WriteLine(string.Format("{0} {1}", chat.ID, chat.Title));
                }

                 // The first TL.User returned supplies the access hash used for sending. If none
                 // is returned, accessHash stays 0.
                 var users = await client.Users_GetUsers(new InputUser(To.Id, To.AccessHash));
                 TL.InputPeerUser receiver = null;
                 long accessHash = 0;
                 foreach (var user in users)
                 {
                     if (user is TL.User foundUser)
                     {
                         receiver = new InputPeerUser(foundUser.id, foundUser.access_hash);
                         accessHash = receiver.access_hash;
                         break;
                     }
                 }

                 var inputFile = await client.UploadFileAsync(path);
                 Console.WriteLine($"Uploaded as '{inputFile.Name}'");

                // The caption falls back to an empty string when OriName is null. Each call sends
                // with a fresh random id.
                var updates = await client.Messages_SendMedia(new InputPeerUser(To.Id, accessHash), new InputMediaUploadedPhoto { file = inputFile }, OriName ?? "", WTelegram.Helpers.RandomLong());

                RsApi<TL.Message> sentMessage = null;
                // The short update forms carry only the new message id, so dialogs are read again
                // and matched on peer and id. For a full Updates, the last UpdateNewMessage wins.
                switch (updates)
                {
                    case UpdateShortChatMessage ushrt:
                        foreach (var msg in (await client.Messages_GetAllDialogs()).messages)
                        {
                            Console.WriteLine($"{msg.ID}: {msg.Peer.ID},{To.Id},{msg.Date},{msg}");
                            if (msg.Peer.ID == To.Id && msg.ID == ushrt.id)
                            {
                                sentMessage = RsApi<Message>.Data(msg as TL.Message);
                                break;
                            }
                        }
                        break;
                    case UpdateShortSentMessage ushm:
                        foreach (var msg in (await client.Messages_GetAllDialogs()).messages)
                        {
                            Console.WriteLine($"{msg.ID}: {msg.Peer.ID},{To.Id},{msg.Date},{msg}");
                            if (msg.Peer.ID == To.Id && msg.ID == ushm.id)
                            {
                                sentMessage = RsApi<Message>.Data(msg as TL.Message);
                                break;
                            }
                        }
                        break;
                    case Updates ups:
                        Console.WriteLine($"  {ups.updates.Length} updates  ");
                        foreach (var up in ups.updates)
                            if (up is UpdateNewMessage unm) sentMessage = RsApi<Message>.Data(unm.message as TL.Message);
                        break;
                }
                // If no case matched, sentMessage is still null, and the resulting exception ends
                // in the catch.
                return await websocketReply(SenderAccountId, sentMessage.ReData.id, CampaignId);

            }catch(Exception e)
            {
                // The exception is not rethrown or logged, so the caller gets a null message id.
                return await websocketReply(SenderAccountId, null, CampaignId);
            }
        }
    }
}
