// Stand-in for WTelegramClient's TL types (Telegram's objects), written from ObveTra's callers:
// only the types and members the callers use.
namespace TL;

public interface IPeerInfo
{
    IPeerInfo UserOrChat { get; }
    string Name { get; }
}

public abstract class UserBase { }

public class User : UserBase, IPeerInfo
{
    public long id;
    public long access_hash;
    public string first_name, last_name, username, phone;
    public IPeerInfo UserOrChat => this;
    public string Name => $"{first_name} {last_name}".Trim();
    public override string ToString() => Name;
}

public abstract class ChatBase : IPeerInfo
{
    internal bool active = true;
    public abstract long ID { get; }
    public abstract string Title { get; }
    public virtual bool IsActive => active;
    public IPeerInfo UserOrChat => this;
    public string Name => Title;
    public override string ToString() => Title;
}

public class Chat : ChatBase
{
    public long id;
    public string title;
    public override long ID => id;
    public override string Title => title;
}

public class Channel : ChatBase
{
    [System.Flags] public enum Flags { broadcast = 0x20 }
    public long id;
    public long access_hash;
    public string title;
    public Flags flags;
    public override long ID => id;
    public override string Title => title;
    public bool IsChannel => flags.HasFlag(Flags.broadcast);
}

public abstract class Peer
{
    public abstract long ID { get; }
    public IPeerInfo UserOrChat { get; internal set; }
}
public class PeerUser : Peer { public long user_id; public override long ID => user_id; }
public class PeerChat : Peer { public long chat_id; public override long ID => chat_id; }
public class PeerChannel : Peer { public long channel_id; public override long ID => channel_id; }

public class Contact { }

public abstract class MessageBase
{
    public abstract int ID { get; }
    public abstract Peer Peer { get; }
    public abstract DateTime Date { get; }
}

public class Message : MessageBase
{
    public int id;
    public Peer peer_id, from_id;
    public DateTime date;
    public string message;
    public MessageMedia media;
    public bool @out;
    public override int ID => id;
    public override Peer Peer => peer_id;
    public override DateTime Date => date;
}

public abstract class MessageMedia { }

public class MessageMediaDocument : MessageMedia
{
    public Document document;
    public override string ToString() => $"Document {document?.file_name} ({document?.mime_type})";
}

public class Document
{
    public long id;
    public string file_name;
    public string mime_type;
    public long size;
}

public abstract class DialogBase { public abstract Peer Peer { get; } }
public class Dialog : DialogBase
{
    internal Peer peer;
    public override Peer Peer => peer;
}

public class Messages_Dialogs
{
    public DialogBase[] dialogs;
    public MessageBase[] messages;
    public Dictionary<long, ChatBase> chats;
    public Dictionary<long, User> users;
}
public class Messages_Chats { public Dictionary<long, ChatBase> chats; }
public class Contacts_Contacts { public Dictionary<long, User> users; }

public abstract class InputUserBase { }
public class InputUser : InputUserBase
{
    internal long user_id, access_hash;
    /// <summary>
    /// The access hash is taken as a string, and one that is not a number gives 0 in this stub,
    /// unlike WTelegramClient's InputUser, which takes a long.
    /// </summary>
    public InputUser(long user_id, string access_hash)
    {
        this.user_id = user_id;
        long.TryParse(access_hash, out this.access_hash);
    }
}

public abstract class InputPeer { }
public class InputPeerUser : InputPeer
{
    public long user_id, access_hash;
    public InputPeerUser(long user_id, long access_hash) { this.user_id = user_id; this.access_hash = access_hash; }
}

public abstract class InputFileBase { public string Name; }
public class InputFile : InputFileBase
{
    internal long id;
    internal byte[] bytes; // the uploaded content, kept in memory
}

public abstract class InputMedia { }
public class InputMediaUploadedPhoto : InputMedia { public InputFileBase file; }

public abstract class UpdatesBase { }
public class UpdateShortSentMessage : UpdatesBase { public int id; }
public class UpdateShortMessage : UpdatesBase { public int id; public long user_id; public string message; public DateTime date; }
public class UpdateShortChatMessage : UpdatesBase { public int id; public long from_id, chat_id; public string message; public DateTime date; }
public class UpdatesCombined : UpdatesBase
{
    public Update[] updates;
    public Dictionary<long, User> users;
    public Dictionary<long, ChatBase> chats;
}
public class Updates : UpdatesBase
{
    public Update[] updates;
    public Dictionary<long, User> users;
    public Dictionary<long, ChatBase> chats;
}
public abstract class Update { }
public class UpdateNewMessage : Update { public MessageBase message; }
