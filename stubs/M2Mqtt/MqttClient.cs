// Stand-in for the M2Mqtt client library (uPLibrary.Networking.M2Mqtt), which NuGet does not serve
// here. It holds only the members the service calls and hands each on to an MQTTnet client.
using System.Buffers;
using MQTTnet;
using MQTTnet.Protocol;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public class MqttClient
    {
        private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();
        private readonly string _host;
        private bool _disconnecting;

        public event EventHandler<MqttMsgPublishEventArgs>? MqttMsgPublishReceived;
        public event EventHandler? ConnectionClosed;

        public string ClientId { get; private set; } = "";
        public bool IsConnected => _client.IsConnected;

        public MqttClient(string host)
        {
            _host = host;
            _client.ApplicationMessageReceivedAsync += e =>
            {
                MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ToArray()));
                return Task.CompletedTask;
            };
            // Only a drop by the broker is told, from another task, so a handler that reconnects
            // does not block MQTTnet.
            _client.DisconnectedAsync += e =>
            {
                if (e.ClientWasConnected && !_disconnecting)
                {
                    Task.Run(() => ConnectionClosed?.Invoke(this, EventArgs.Empty));
                }
                return Task.CompletedTask;
            };
        }

        public void Connect(string clientId)
        {
            ClientId = clientId;
            _disconnecting = false;
            _client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(_host, 1883).WithClientId(clientId).Build()).GetAwaiter().GetResult();
        }

        public void Subscribe(string[] topics, byte[] qosLevels)
        {
            var options = new MqttClientSubscribeOptionsBuilder();
            for (int i = 0; i < topics.Length; i++)
            {
                options.WithTopicFilter(topics[i], (MqttQualityOfServiceLevel)qosLevels[i]);
            }
            _client.SubscribeAsync(options.Build()).GetAwaiter().GetResult();
        }

        public void Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            _client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(message).WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qosLevel).WithRetainFlag(retain).Build()).GetAwaiter().GetResult();
        }

        public void Disconnect()
        {
            _disconnecting = true;
            _client.DisconnectAsync().GetAwaiter().GetResult();
        }
    }
}
