namespace PharmaCommon.Models.Setting
{
    public class Broker
    {
        public long Id { get; set; }
        public string? Address { get; set; }
    }
}
