/*
 * Holds the data shapes passed between the chat manager, the chat server, the queue and the
 * agent's websocket. RsApi wraps the outcome of a send or API call together with its payload.
 * Account carries both the inbox key and the chatbot settings. Reply carries the same four values
 * that AxMessage.SendMessage takes, and NbContact supplies the id, date and report that
 * SaveChatFromChatBOTV2 posts. The campaign types nest inside RabbitMsg as its Data, Detail and
 * Contact.
 */
using Websocket.Client;

namespace ChatManagerShared
{
    /// <summary>The result of a send or an API call.</summary>
    public class RsApi<T>
    {
        public bool IsSent { get; set; }
        /// <summary>
        /// IsError is derived and cannot be set, so it is always the opposite of IsSent. A new
        /// instance reports IsError as true until IsSent is set.
        /// </summary>
        public bool IsError => !IsSent;
        public string ReportResult { get; set; }
        public string ToId { get; set; }
        public string Tujuan { get; set; }
        public string ErrMessage { get; set; }
        public int ErrCode { get; set; }
        public T Result { get; set; }
        /// <summary>
        /// Data fills only this field and leaves IsSent false.
        /// </summary>
        public T ReData { get; set; }
        public int Error { get; set; }
        public string Honor { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// For example, Data(list) gives ReData = list with IsError true and Result left at its
        /// default.
        /// </summary>
        public static RsApi<T> Data(T data) => new RsApi<T> { ReData = data };
    }

    public class Account
    {
        /// <summary>
        /// Id is the value used both as the inbox key and as the AccountId posted to the chat
        /// server.
        /// </summary>
        public long Id { get; set; }
        public long AccountId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string UserName { get; set; }
        public string PhoneNumber { get; set; }
        public string ClientFirstName { get; set; }
        public string ClientId { get; set; }
        public string ClientAccessToken { get; set; }
        public AgentRabbit AgentRabbit { get; set; }
        public bool IsReconnect { get; set; }
        /// <summary>
        /// Both are nullable, so an unset value stays distinct from zero.
        /// </summary>
        public int? Min { get; set; }
        public int? Max { get; set; }
        public int BotActive { get; set; }
        /// <summary>
        /// These eight values, with Channel, are the eight arguments of the Chatbot constructor,
        /// and Channel is used only when BotChannel is null.
        /// </summary>
        public string BotName { get; set; }
        public string BotEngine { get; set; }
        public string BotEndpoint { get; set; }
        public string BotChannel { get; set; }
        public string BotUsername { get; set; }
        public string BotPassword { get; set; }
        public string BotOptions { get; set; }
        public string Channel { get; set; }
    }

    public class AgentRabbit
    {
        public string key { get; set; }
    }

    public class ChatSessions
    {
        /// <summary>
        /// Names the session's JSON file in UpdateSession.
        /// </summary>
        public long ChatSessionId { get; set; }
    }

    public class ObsalinAgent
    {
        public string key { get; set; }
        public string socketId { get; set; }
        public string name { get; set; }
        public string t { get; set; }
        public string info { get; set; }
        /// <summary>
        /// Keeps the live websocket client alongside the agent's identifying fields.
        /// </summary>
        public WebsocketClient socket { get; set; }
    }

    /// <summary>A reply the chat server pushes to the agent.</summary>
    public class Reply
    {
        /// <summary>
        /// Used as the key into AxInbox.Inboxes, so it must match an account Id written as text.
        /// </summary>
        public string account_id { get; set; }
        public string to { get; set; }
        public string message { get; set; }
        /// <summary>
        /// Empty means plain text; any other value is passed on as the bubble type.
        /// </summary>
        public string bubble_chats { get; set; }
    }

    /// <summary>The contact a send was addressed to, as the logs name it.</summary>
    public class Debugger
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Username { get; set; }
        public string ConferenceName { get; set; }
        public string Telegram { get; set; }
    }

    public class SendMessLog
    {
        /// <summary>
        /// The whole object is serialized into a single warning log entry.
        /// </summary>
        public string To { get; set; }
        public long AgentId { get; set; }
        public bool SentSuccess { get; set; }
        public string MessageTo { get; set; }
        public string ErrMessage { get; set; }
        public bool AutomatedMessage { get; set; }
    }

    public class CrmLeadPlus
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string UserName { get; set; }
        public string GroupLabel { get; set; }
        public bool IsUpdate { get; set; }
        public bool IsNew { get; set; }
    }

    public class ObsalinChat
    {
        /// <summary>
        /// Assigned once when the chat is first seen and starts at 1.
        /// </summary>
        public long ChatSessionNumber { get; set; }
    }

    public class TelegramObj
    {
        /// <summary>
        /// Each distinct value gets its own session number in AxMessage.
        /// </summary>
        public long ChatId { get; set; }
    }

    /// <summary>A message taken from the queue: a campaign item, a bot payload or a CRM outbox item.</summary>
    public class RabbitMsg
    {
        public long id { get; set; }
        public DateTime date { get; set; }
        public string from { get; set; }
        public string report { get; set; }
        public string OriginPath { get; set; }
        public string OriName { get; set; }
        public string Source { get; set; }
        public long PlatAccountId { get; set; }
        public string ToId { get; set; }
        public string ToName { get; set; }
        /// <summary>
        /// Data holds the campaign, Detail holds this item's result, and Contact holds the
        /// recipient.
        /// </summary>
        public Campaign Data { get; set; }
        public CampaignResult Detail { get; set; }
        public CampaignContact Contact { get; set; }
    }

    public class Campaign
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Body { get; set; }
        public string Attachment { get; set; }
    }

    public class CampaignResult
    {
        public long Id { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Stored as a number with no mapping defined in these types.
        /// </summary>
        public int BodyType { get; set; }
        public string Note { get; set; }
        public long ProcessBy { get; set; }
    }

    public class CampaignContact
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public string ExtId { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string AccesHash { get; set; }
    }

    public class ListRabbit
    {
        public string IdTo { get; set; }
        public string IdFrom { get; set; }
        public string IdAgent { get; set; }
        public long IdPesan { get; set; }
        public string Pesan { get; set; }
        public bool dariCRM { get; set; }
    }

    public class UploadFile
    {
        public string Filename { get; set; }
        public string OriginalName { get; set; }
    }

    public class ObsalinFile
    {
        public string Filename { get; set; }
        public string Caption { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Has no members and appears as the element type in the rabbitAccountBOT delegate's result.
    /// </summary>
    public class BotResponse
    {
    }

    public class MessStr
    {
        public long id { get; set; }
        public DateTime date { get; set; }
        public string report { get; set; }
    }

    public class NbContact
    {
        /// <summary>
        /// Posted to the chat server as Id, Date and Report, together with the account and source.
        /// </summary>
        public long id { get; set; }
        public DateTime date { get; set; }
        public string report { get; set; }
    }

    public enum WarningText
    {
        Perhatian
    }
}
