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

        public override string? ToString()
        {
            return first_name + " " + last_name;
        }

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
    }
    
}
