using WinDatabase.Core;

namespace zalnotor.DatabaseModels
{
    public class Account : IModel
    {
        public long Id { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public string Session { get; set; }
        public string UserId { get; set; }
        public string UserFullName { get; set; }
    }
}
