namespace ObveTra
{
    public class TelegramSession
    {
        public string apiId { get; set; }
        public string apiHash { get; set; }
        public string otp { get; set; }
        public string password { get; set; }
        public byte[] sessionData { get; set; }
    }
}
