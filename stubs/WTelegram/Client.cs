// Stand-in for WTelegramClient (and, through Data.cs, Telegram's servers), written from ObveTra's callers:
// no network; every call works on the JSON data file named by Client.DataFile.
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using TL;

namespace WTelegram;

public class RpcException : Exception
{
    public int Code;
    public RpcException(int code, string name) : base($"{name} ({code})") { Code = code; }
}

public static class Helpers
{
    public static Action<int, string> Log { get; set; }
    public static long RandomLong()
    {
        var bytes = new byte[8];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return BitConverter.ToInt64(bytes, 0);
    }
    internal static void Info(string text) => Log?.Invoke(2, text);
}

public class Client : IDisposable
{
    public static string DataFile { get; set; } = "telegram.json";
    public event Func<UpdatesBase, Task> OnUpdate;

    readonly Func<string, string> config;
    bool signedIn;
    CancellationTokenSource polling;

    public Client(Func<string, string> config) { this.config = config; }

    public void Dispose() { polling?.Cancel(); polling = null; }

    /// <summary>
    /// No network here: login checks only api_id, the phone against the data file and a non-blank
    /// code, never api_hash, which WTelegramClient requires.
    /// </summary>
    public Task<User> LoginUserIfNeeded() => Run(() =>
    {
        var self = Data.Use(d => d.self);
        var session = config("session_pathname") ?? "WTelegram.session";
        if (self.id != 0 && SessionUserId(session) == self.id)
            Helpers.Info($"Login: session {session} resumed");
        else
        {
            if (!int.TryParse(config("api_id"), out int apiId) || apiId == 0) throw Error(400, "API_ID_INVALID");
            var phone = Digits(config("phone_number"));
            if (phone == "" || phone != Digits(self.phone)) throw Error(400, "PHONE_NUMBER_INVALID");
            if (string.IsNullOrWhiteSpace(config("verification_code"))) throw Error(400, "PHONE_CODE_EMPTY");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(session)));
            // The session here is plain JSON holding the user id and phone, unlike
            // WTelegramClient, which keeps an encrypted session file.
            File.WriteAllText(session, JsonConvert.SerializeObject(new { user_id = self.id, phone = self.phone }));
            Helpers.Info($"Login: signed in as {self.phone}, session saved to {session}");
        }
        signedIn = true;
        if (polling == null) StartPolling();
        return Data.Use(d => d.ToUser(d.self));
    });

    public Task<UserBase> Account_UpdateProfile(string first_name, string last_name) => Call($"Account_UpdateProfile {first_name} {last_name}", () =>
        Data.Use<UserBase>(d =>
        {
            // as with Telegram, a null name is left unchanged
            d.self.first_name = first_name ?? d.self.first_name;
            d.self.last_name = last_name ?? d.self.last_name;
            return d.ToUser(d.self);
        }, save: true));

    public async Task<Message> SendMessageAsync(object peer, object content, string oriName = null, object options = null)
    {
        CheckSignedIn();
        var to = Data.Use(d => Resolve(d, peer)); // fail on a bad peer before fetching any content
        Helpers.Info($"SendMessageAsync to {to}");
        if (content == null) throw Error(400, "MESSAGE_EMPTY");
        string text = content as string;
        MediaRecord media = null;
        if (text != null && !string.IsNullOrEmpty(oriName))
        {
            byte[] bytes = null;
            string mime = Mime(oriName);
            if (File.Exists(text)) bytes = File.ReadAllBytes(text);
            else if (text.StartsWith("http://") || text.StartsWith("https://"))
                using (var http = new HttpClient())
                using (var response = await http.GetAsync(text))
                {
                    response.EnsureSuccessStatusCode();
                    bytes = await response.Content.ReadAsByteArrayAsync();
                    mime = response.Content.Headers.ContentType?.MediaType ?? mime;
                }
            if (bytes != null) media = new MediaRecord { file_name = oriName, mime_type = mime, data = Convert.ToBase64String(bytes) };
        }
        else if (text == null)
        {
            var fileName = string.IsNullOrEmpty(oriName) ? Member(content, "filename") as string : oriName;
            var data = Convert.FromBase64String(Member(content, "data") as string ?? throw Error(400, "MEDIA_EMPTY"));
            media = new MediaRecord { file_name = fileName, mime_type = Member(content, "mimetype") as string ?? Mime(fileName), data = Convert.ToBase64String(data) };
        }
        if (media != null)
        {
            text = Member(options, "caption") as string ?? "";
            media.as_document = Member(options, "sendMediaAsDocument") is true;
            media.sticker = Member(options, "sendMediaAsSticker") is true;
            media.voice = Member(options, "sendAudioAsVoice") is true;
            media.gif = Member(options, "sendVideoAsGif") is true;
        }
        else if (string.IsNullOrWhiteSpace(text)) throw Error(400, "MESSAGE_EMPTY");
        return Data.Use(d => d.ToMessage(Append(d, Resolve(d, peer), text, media)), save: true);
    }

    public Task<int[]> Contacts_GetContactIDs() => Call("Contacts_GetContactIDs", () =>
        Data.Use(d => d.users.Where(u => u.contact).Select(u => (int)u.id).ToArray()));

    public Task<Contacts_Contacts> Contacts_GetContacts(int[] ids) => Call("Contacts_GetContacts", () =>
        Data.Use(d => new Contacts_Contacts
        {
            users = d.users.Where(u => u.contact && ids.Contains((int)u.id)).ToDictionary(u => u.id, d.ToUser)
        }));

    public Task<Messages_Dialogs> Messages_GetAllDialogs() => Call("Messages_GetAllDialogs", () => Data.Use(d =>
    {
        var last = d.messages.GroupBy(m => m.peer)
            .Where(g => d.FindUser(g.Key) != null || d.FindChat(g.Key) != null)
            .Select(g => g.OrderBy(m => m.date).ThenBy(m => m.id).Last())
            .OrderByDescending(m => m.date).ThenByDescending(m => m.id).ToList();
        var peers = last.Select(m => m.peer).Concat(d.chats.Select(c => c.id).Where(id => !last.Any(m => m.peer == id)));
        return new Messages_Dialogs
        {
            dialogs = peers.Select(id => new Dialog { peer = d.ToPeer(id) }).ToArray(),
            messages = last.Select(d.ToMessage).ToArray(),
            chats = d.Chats(),
            users = d.Users(),
        };
    }));

    public Task<Messages_Chats> Messages_GetAllChats() => Call("Messages_GetAllChats", () =>
        Data.Use(d => new Messages_Chats { chats = d.Chats() }));

    public Task<Messages_Chats> Channels_GetChannels(Channel channel) => Call($"Channels_GetChannels {channel?.id}", () => Data.Use(d =>
    {
        var c = d.chats.FirstOrDefault(c => c.channel && c.id == channel?.id) ?? throw Error(400, "CHANNEL_INVALID");
        return new Messages_Chats { chats = new Dictionary<long, ChatBase> { [c.id] = d.ToChat(c) } };
    }));

    public Task<UserBase[]> Users_GetUsers(InputUser user) => Call($"Users_GetUsers {user?.user_id}", () => Data.Use(d =>
        d.FindUser(user.user_id) is SelfRecord u ? new UserBase[] { d.ToUser(u) } : new UserBase[0]));

    public Task<InputFileBase> UploadFileAsync(string pathname) => Call<InputFileBase>($"UploadFileAsync {pathname}", () =>
        new InputFile { id = Helpers.RandomLong(), Name = Path.GetFileName(pathname), bytes = File.ReadAllBytes(pathname) });

    public Task<UpdatesBase> Messages_SendMedia(InputPeer peer, InputMedia media, string message, long random_id) =>
        Call<UpdatesBase>("Messages_SendMedia", () => Data.Use(d =>
        {
            var to = peer as InputPeerUser;
            var user = to == null ? null : d.FindUser(to.user_id);
            if (user == null || user.access_hash != to.access_hash) throw Error(400, "PEER_ID_INVALID");
            CheckUser(user);
            var file = (media as InputMediaUploadedPhoto)?.file as InputFile ?? throw Error(400, "MEDIA_EMPTY");
            var stored = new MediaRecord { file_name = file.Name, mime_type = Mime(file.Name), data = Convert.ToBase64String(file.bytes) };
            // as with Telegram, a sent media comes back as an Updates container holding the new message
            var sent = d.ToMessage(Append(d, user.id, message ?? "", stored));
            return new Updates { updates = new Update[] { new UpdateNewMessage { message = sent } }, users = d.Users(), chats = d.Chats() };
        }, save: true));

    public Task<string> DownloadFileAsync(MessageMediaDocument media, Stream outputStream) =>
        Call($"DownloadFileAsync {media?.document?.id}", () =>
        {
            var stored = Data.Use(d => d.messages.FirstOrDefault(m => m.id == media?.document?.id && m.media != null)?.media)
                ?? throw Error(400, "FILE_ID_INVALID");
            var bytes = Data.Bytes(stored);
            outputStream.Write(bytes, 0, bytes.Length);
            return stored.mime_type;
        });

    // ---- helpers ----

    static RpcException Error(int code, string name) => new(code, name);

    static Task<T> Run<T>(Func<T> action)
    {
        try { return Task.FromResult(action()); }
        catch (Exception ex) { return Task.FromException<T>(ex); }
    }

    Task<T> Call<T>(string log, Func<T> action) => Run(() => { CheckSignedIn(); Helpers.Info(log); return action(); });

    void CheckSignedIn() { if (!signedIn) throw Error(401, "AUTH_KEY_UNREGISTERED"); }

    static long SessionUserId(string session)
    {
        try { return File.Exists(session) ? JsonConvert.DeserializeAnonymousType(File.ReadAllText(session), new { user_id = 0L }).user_id : 0; }
        catch (Exception) { return 0; } // unreadable or foreign: not signed in
    }

    static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

    static object Member(object o, string name)
    {
        var type = o?.GetType();
        return type?.GetProperty(name)?.GetValue(o) ?? type?.GetField(name)?.GetValue(o);
    }

    static string Mime(string fileName) => Path.GetExtension(fileName ?? "").ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        _ => "application/octet-stream",
    };

    /// <summary>Finds the id of the user, chat or channel a SendMessageAsync peer names, and checks it may be written to.</summary>
    static long Resolve(Data d, object peer)
    {
        long id = peer switch
        {
            string s => ResolveName(d, s),
            long l => l,
            int i => i,
            null => 0,
            _ => Convert.ToInt64(Member(peer, "PeerId") ?? 0L) is long p && p != 0 ? p : ResolveName(d, Member(peer, "IdAlias") as string),
        };
        if (d.FindUser(id) is SelfRecord user) CheckUser(user);
        else if (d.FindChat(id) == null) throw Error(400, "PEER_ID_INVALID");
        return id;
    }

    static long ResolveName(Data d, string name)
    {
        name = (name ?? "").Trim().TrimStart('@', '+');
        if (name == "") return 0;
        if (name.All(char.IsDigit))
        {
            long id = long.TryParse(name, out var n) ? n : 0;
            return d.FindUser(id) != null || d.FindChat(id) != null ? id : d.AllUsers.FirstOrDefault(u => Digits(u.phone) == name)?.id ?? 0;
        }
        return d.AllUsers.FirstOrDefault(u => string.Equals(u.username, name, StringComparison.OrdinalIgnoreCase))?.id ?? 0;
    }

    static void CheckUser(SelfRecord user)
    {
        if (user is UserRecord { blocked: true }) throw Error(400, "USER_IS_BLOCKED");
        if (user is UserRecord { contact: false, privacy: "contacts" }) throw Error(400, "USER_NOT_MUTUAL_CONTACT");
    }

    static MessageRecord Append(Data d, long peer, string text, MediaRecord media)
    {
        var now = DateTime.UtcNow;
        var m = new MessageRecord
        {
            id = d.NextMessageId, peer = peer, @out = true, delivered = true, message = text, media = media,
            date = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc),
        };
        d.messages.Add(m);
        return m;
    }

    // ---- update polling: incoming undelivered messages are delivered through OnUpdate ----

    void StartPolling()
    {
        // Updates come from polling the data file once a second here, while WTelegramClient gets
        // them pushed over its connection to Telegram.
        var cts = polling = new CancellationTokenSource();
        Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                try { await Poll(); }
                catch (Exception ex) { Helpers.Log?.Invoke(4, $"Update polling: {ex.Message}"); }
                try { await Task.Delay(1000, cts.Token); } catch (OperationCanceledException) { }
            }
        });
    }

    async Task Poll()
    {
        if (!Data.Use(d => d.messages.Any(m => !m.@out && !m.delivered))) return; // save only when something changes
        var updates = Data.Use(d =>
        {
            var fresh = d.messages.Where(m => !m.@out && !m.delivered).ToList();
            fresh.ForEach(m => m.delivered = true);
            return fresh.Select(m => new Updates { updates = new Update[] { new UpdateNewMessage { message = d.ToMessage(m) } }, users = d.Users(), chats = d.Chats() }).ToList();
        }, save: true);
        foreach (var update in updates)
        {
            Helpers.Info($"OnUpdate: new message {((UpdateNewMessage)update.updates[0]).message.ID}");
            foreach (Func<UpdatesBase, Task> handler in OnUpdate?.GetInvocationList() ?? new Delegate[0])
                try { await handler(update); }
                catch (Exception ex) { Helpers.Log?.Invoke(4, $"OnUpdate handler failed: {ex.Message}"); }
        }
    }
}
