// Stand-in for the M2Mqtt client library: the QoS level the service asks for.
namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgBase
    {
        public const byte QOS_LEVEL_EXACTLY_ONCE = 0x02;
    }
}
