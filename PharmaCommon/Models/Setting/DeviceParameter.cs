namespace PharmaCommon.Models.Setting
{
    public class DeviceParameter
    {
        public long Id { get; set; }
        public long DeviceId { get; set; }
        public Device Devices { get; set; } = null!;
        public string? PublishTopicName { get; set; }
        public string? SubscribeTopicName { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
    }
}
