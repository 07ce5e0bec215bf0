namespace PharmaCommon.Models.Setting
{
    public class Device
    {
        public long Id { get; set; }
        public long BrokerId { get; set; }
        public Broker Brokers { get; set; } = null!;
    }
}
