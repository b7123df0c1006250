/*
 * Defines data classes for chats, users and contact identities. NbChat carries two naming styles
 * side by side, lowercase fields such as id and title and PascalCase fields such as Id and Name,
 * and the two sets are separate values. DataChat and DataContact add a Chk flag that starts false
 * and an Act string. NbUser builds its display text from first and last name. IdPlus gathers
 * identity details and can be created directly from a string.
 */
using Newtonsoft.Json;
using System;

namespace ObveTra
{
    public class NbChat
    {
        public long id { get; set; }

        public string? title { get; set; }
        public string? type { get; set; }

        public int participants_count { get; set; }
        public string? username { get; set; }
        public string? phone { get; set; }

        public string? access_hash { get; set; }

        /// <summary>
        /// Id is a separate property from id above, so setting one leaves the other unchanged.
        /// </summary>
        public long Id { get; set; }
        public string? IdPeer { get; set; }
        public string? Name { get; set; }
        public string? Image { get; set; }
        public string? Img { get; set; }
        public string? Msg { get; set; }
        public bool ok { get; set; }
        public bool IsCrypt { get; set; }
        public DateTime LastMessDate { get; set; }
        public string? LastMess { get; set; }
    }
    public class DataChat : NbChat
    {
        public bool Chk { get; set; } = false;
        public string? Act { get; set; }
    }
    public class NbUser
    {
        public long id { get; set; }
        public string name { get; set; }
        public string? username { get; set; }
        public string? phone { get; set; }
        public string? access_hash { get; set; }
        public string? first_name { get; set; }
        public string? last_name { get; set; }

        /// <summary>
        /// Joins the names with one space and does not read name. First name "A" with a null last
        /// name gives "A ", and two null names give a single space.
        /// </summary>
        public override string? ToString()
        {
            return first_name + " " + last_name;
        }

        /// <summary>
        /// Stores the same joined text in name. name stays unset until this runs, and it does not
        /// follow later changes to first_name or last_name.
        /// </summary>
        public void SetName()
        {
            this.name = this.first_name + " " + this.last_name;
        }
    }
    public class DataContact : NbUser
    {
        public bool Chk { get; set; } = false;
        public string? Act { get; set; }
    }
    /// <summary>
    /// Through the implicit conversion, "12345" gives Id 12345 with IdAlias "12345". Text that is
    /// not a number, or that is out of long range, gives Id 0 and keeps the text in IdAlias.
    /// </summary>
    public class IdPlus
    {
        public long Id { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? ExtId { get; set; }

        public string? Username { get; set; }
        public string? AccessHash { get; set; }

        // the Telegram peer id is the Id; IdAlias names the peer (username, phone or id) when there is no id
        public long PeerId { get => Id; set => Id = value; }
        public string? IdAlias { get; set; }

        public IdPlus()
        {
        }

        /// <summary>
        /// Type and IdAlias are left unset by this constructor.
        /// </summary>
        public IdPlus(long Id, string Name, string ExtId, string Email, string Phone, string Username, string AccessHash)
        {
            this.Id = Id;
            this.Name = Name;
            this.ExtId = ExtId;
            this.Email = Email;
            this.Phone = Phone;
            this.Username = Username;
            this.AccessHash = AccessHash;
        }

        // the chat server and the queue name a contact by a string
        public static implicit operator IdPlus(string to) => new IdPlus { PeerId = long.TryParse(to, out var id) ? id : 0, IdAlias = to };
    }
    
}
