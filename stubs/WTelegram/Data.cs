// Stand-in for Telegram's servers, written from ObveTra's callers: the account's Telegram side
// lives in a JSON data file (Client.DataFile), re-read for every operation and saved after every change.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#pragma warning disable CS0649 // the records are filled by Newtonsoft

namespace WTelegram;

internal class Record { [JsonExtensionData] public IDictionary<string, JToken> extra; } // keeps fields we don't know
internal class SelfRecord : Record { public long id, access_hash; public string first_name, last_name, username, phone; }
internal class UserRecord : SelfRecord { [JsonProperty(Order = 1)] public bool contact, blocked; [JsonProperty(Order = 1)] public string privacy; }
internal class ChatRecord : Record { public long id; public string title; public bool channel, broadcast; public long access_hash; public bool active = true; }
internal class MediaRecord : Record { public string file_name, mime_type, data; public bool as_document, sticker, voice, gif; }
internal class MessageRecord : Record
{
    public int id; public long peer, from; public bool @out; public DateTime date;
    public string message; public bool delivered; public MediaRecord media;
}

internal class Data : Record
{
    public SelfRecord self;
    public List<UserRecord> users;
    public List<ChatRecord> chats;
    public List<MessageRecord> messages;

    static readonly object fileLock = new();

    /// <summary>Loads the data file, runs the action on it, and saves it back if asked, all under one lock.</summary>
    public static T Use<T>(Func<Data, T> action, bool save = false)
    {
        lock (fileLock)
        {
            var data = Load();
            var result = action(data);
            if (save)
            {
                var temp = Client.DataFile + ".tmp"; // write aside, then swap, so readers never see half a file
                File.WriteAllText(temp, JsonConvert.SerializeObject(data, Formatting.Indented));
                File.Replace(temp, Client.DataFile, null);
            }
            return result;
        }
    }

    static Data Load()
    {
        for (int attempt = 1; ; attempt++)
            try
            {
                var data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(Client.DataFile)) ?? throw new JsonException("empty data file");
                data.self ??= new SelfRecord();
                data.users ??= new(); data.chats ??= new(); data.messages ??= new();
                return data;
            }
            catch (Exception ex) when (attempt < 5 && ex is IOException or JsonException)
            {
                Thread.Sleep(100); // another program may be writing it right now
            }
    }

    [JsonIgnore] public IEnumerable<SelfRecord> AllUsers => users.Prepend(self);
    public SelfRecord FindUser(long id) => AllUsers.FirstOrDefault(u => u.id == id);
    public ChatRecord FindChat(long id) => chats.FirstOrDefault(c => c.id == id);
    [JsonIgnore] public int NextMessageId => messages.Count == 0 ? 1 : messages.Max(m => m.id) + 1;

    public TL.User ToUser(SelfRecord u) => new()
    { id = u.id, access_hash = u.access_hash, first_name = u.first_name, last_name = u.last_name, username = u.username, phone = u.phone };

    public TL.ChatBase ToChat(ChatRecord c) => c.channel
        ? new TL.Channel { id = c.id, access_hash = c.access_hash, title = c.title, flags = c.broadcast ? TL.Channel.Flags.broadcast : 0, active = c.active }
        : new TL.Chat { id = c.id, title = c.title, active = c.active };

    public Dictionary<long, TL.User> Users() => AllUsers.ToDictionary(u => u.id, ToUser);
    public Dictionary<long, TL.ChatBase> Chats() => chats.ToDictionary(c => c.id, ToChat);

    public TL.Peer ToPeer(long id)
    {
        if (FindChat(id) is ChatRecord c)
            return c.channel ? new TL.PeerChannel { channel_id = id, UserOrChat = ToChat(c) } : new TL.PeerChat { chat_id = id, UserOrChat = ToChat(c) };
        var u = FindUser(id);
        return new TL.PeerUser { user_id = id, UserOrChat = u == null ? null : ToUser(u) };
    }

    public TL.Message ToMessage(MessageRecord m) => new()
    {
        id = m.id, peer_id = ToPeer(m.peer), from_id = m.from == 0 ? null : ToPeer(m.from), date = m.date, message = m.message, @out = m.@out,
        media = m.media == null ? null : new TL.MessageMediaDocument
        {
            document = new TL.Document
            { id = m.id, file_name = m.media.file_name, mime_type = m.media.mime_type, size = Bytes(m.media).Length }
        }
    };

    public static byte[] Bytes(MediaRecord media) => Convert.FromBase64String(media.data ?? "");
}
