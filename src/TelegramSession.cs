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

        // keeps the users and chats Telegram names, and hands each new message, whatever its container, to the agent's handlers
        public async Task Client_OnUpdate(UpdatesBase updates)
        {
            Updates NewMessage(Message m) => new Updates { updates = new Update[] { new UpdateNewMessage { message = m } }, users = new Dictionary<long, User>(), chats = new Dictionary<long, ChatBase>() };
            if (updates is UpdatesCombined uc) updates = new Updates { updates = uc.updates, users = uc.users, chats = uc.chats };
            else if (updates is UpdateShortMessage usm) updates = NewMessage(new Message { id = usm.id, peer_id = new PeerUser { user_id = usm.user_id }, date = usm.date, message = usm.message });
            else if (updates is UpdateShortChatMessage ucm) updates = NewMessage(new Message { id = ucm.id, peer_id = new PeerChat { chat_id = ucm.chat_id }, from_id = new PeerUser { user_id = ucm.from_id }, date = ucm.date, message = ucm.message });
            if (!(updates is Updates ups)) return;
            foreach (var user in ups.users) Program.Users[user.Key] = user.Value;
            foreach (var chat in ups.chats) Program.Chats[chat.Key] = chat.Value;
            foreach (var update in ups.updates)
            {
                if (!(update is UpdateNewMessage unm) || !(unm.message is Message m)) continue;
                Serilog.Log.Information("New message {Id} from {Peer}: {Text}", m.id, Program.Peer(m.Peer), m.message);
                if (m.media != null) await Program.ProcessFile(m);
                Program.Users.TryGetValue((m.from_id ?? m.Peer).ID, out var from);
                await Program.RabbitAccount(from, m, Program.Account);
            }
        }
    }
}
