using System;
using System.Threading.Tasks;
using TL;

namespace ObveTra
{
    public class TelegramSession
    {
        public string apiId { get; set; }
        public string apiHash { get; set; }
        public string otp { get; set; }
        public string password { get; set; }
        public byte[] sessionData { get; set; }

        public int ApiId { get; set; }
        public string ClientId { get; set; }
        public long CampaignId { get; set; }
        public long CampaignResultId { get; set; }
        public bool IsReply { get; set; }

        // keeps the users and chats Telegram names, and hands each new message to the agent's handlers
        public async Task Client_OnUpdate(UpdatesBase updates)
        {
            if (!(updates is Updates ups)) return;
            foreach (var user in ups.users) Program.Users[user.Key] = user.Value;
            foreach (var chat in ups.chats) Program.Chats[chat.Key] = chat.Value;
            foreach (var update in ups.updates)
            {
                if (!(update is UpdateNewMessage unm) || !(unm.message is Message m)) continue;
                Serilog.Log.Information("New message {Id} from {Peer}: {Text}", m.id, Program.Peer(m.Peer), m.message);
                if (m.media != null) await Program.ProcessFile(m);
                Program.Users.TryGetValue(m.Peer.ID, out var from);
                await Program.RabbitAccount(from, m, Program.Account);
            }
        }
    }
}
