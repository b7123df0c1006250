using Newtonsoft.Json;
using ChatManagerShared;

namespace ObveTra
{
    public class Pluginsession
    {
        public long Id { get; set; }
        public string Tool { get; set; }
        public long AccountId { get; set; }
        public object Data { get; set; }

        /// <summary>
        /// Leaves Id and AccountId at zero, and Tool and Data null.
        /// </summary>
        public Pluginsession()
        {

        }

        public Pluginsession(string Tool, long AccountId, object Data)
        {
            // Each session creates its own IdGenerator to get its Id.
            this.Id = new IdGenerator().NextId();
            this.Tool = Tool;
            this.AccountId = AccountId;
            this.Data = Data;
        }
    }
}
