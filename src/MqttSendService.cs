/*
 * Publishes one device-parameter value to the MQTT broker linked to that parameter and keeps a
 * MongoDB record of the send. Publish looks up the broker address and publish topic through a
 * scoped ApplicationDbContext. It inserts an MqttPublish document with a null Response, sends the
 * value as JSON shaped like MqttReceive, then sets Response to 100. The shared UniqueId ties the
 * stored document to the sent message, so the receiving side can later mark that same document.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using uPLibrary.Networking.M2Mqtt;
using Microsoft.Extensions.Configuration;
using System.Text;
using System.Text.Json;
using uPLibrary.Networking.M2Mqtt.Messages;
using PharmaCommon.Data;
using PharmaCommon.Models.MongoDb;
using MongoDB.Driver;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PharmaMqtt.Services
{
    public class MqttSendService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IMongoCollection<MqttPublish> _collection;
        public MqttSendService(IMongoDatabase database, IServiceScopeFactory scopeFactory)
        {
            _collection = database.GetCollection<MqttPublish>("MqttPublish");
            _scopeFactory = scopeFactory;
        }
        /// <summary>
        /// DateTime is Unix milliseconds and is cast without a null check, so a null value throws
        /// InvalidOperationException once a broker and topic are found. An unknown
        /// DeviceParameterId, or a missing address or topic, makes the call do nothing.
        /// </summary>
        public async Task Publish(long? DeviceParameterId, string? Value, long? DateTime)
        {
            // A fresh scope is created for each call, so the ApplicationDbContext is resolved and
            // disposed per publish.
            using (var scope = _scopeFactory.CreateScope())
            {
                try
                {
                    var _dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    string UniqueId = Guid.NewGuid().ToString();
                    var dbAddress = _dbContext.DeviceParameters.Where(x => x.Id == DeviceParameterId).Select(x => x.Devices.Brokers.Address).FirstOrDefault();
                    var PublishTopic = _dbContext.DeviceParameters.Where(x => x.Id == DeviceParameterId).Select(x => x.PublishTopicName).FirstOrDefault();
                    if (dbAddress != null && PublishTopic != null)
                    {
                        MqttClient mqttClient = new MqttClient(dbAddress);
                        // A failed connect waits two seconds and leaves the loop, so at most one
                        // attempt is made and the steps below run whether or not the client
                        // connected.
                        while (!mqttClient.IsConnected)
                        {
                            try
                            {
                                string ClientId = Guid.NewGuid().ToString();
                                mqttClient.Connect(ClientId);
                            }
                            catch (Exception)
                            {
                                await Task.Delay(2000);
                                break;
                            }
                        }

                        MqttPublish MqttPublish = new MqttPublish()
                        {
                            DateTime = DateTimeOffset.FromUnixTimeMilliseconds((long)DateTime).DateTime,
                            DeviceParameterId = DeviceParameterId,
                            Value = Value,
                            UniqueId = UniqueId,
                            Response = null,
                            IsSystem = true,
                        };
                        _collection.InsertOne(MqttPublish);

                        MqttReceive mqttReceive = new MqttReceive
                        {
                            DateTime = DateTimeOffset.FromUnixTimeMilliseconds((long)DateTime).DateTime,
                            DeviceParameterId = DeviceParameterId,
                            Value = Value,
                            UniqueId = UniqueId,
                            IsSystem = true,
                        };

                        string jsonData = System.Text.Json.JsonSerializer.Serialize(mqttReceive);
                        byte[] data = Encoding.UTF8.GetBytes(jsonData);

                        // Sent with QoS 2 and the retain flag, so the broker keeps this as the
                        // topic's last message for later subscribers.
                        mqttClient.Publish(PublishTopic, data, MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);

                        var update = Builders<MqttPublish>.Update
                               .Set(x => x.Response, 100);
                        // The Response == null filter means that if the receiver has already set
                        // 200 for this document, the 100 does not overwrite it.
                        _collection.UpdateOne(x => x.Id == MqttPublish.Id && x.Response == null, update);
                        mqttClient.Disconnect();
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

    }
}
