/*
 * Keeps one subscribing MQTT client per configured broker for the host's lifetime and turns each
 * incoming reading into stored data plus a reply. Initialize reads brokers and their devices'
 * subscribe topics from the relational database, connects, subscribes, and wires Reconnect to each
 * client's ConnectionClosed event. _mqttClients is the shared registry that StopAsync and Restart
 * walk and that Reconnect checks to know when to stop. Incoming messages are handled one at a time
 * under _messageLock: a new reading is stored, fanned out to the aggregate services and answered
 * with 200, duplicates get 500 and incomplete payloads 400.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using PharmaCommon.Data;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.Setting;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using System.Text;
using System.Text.Json;
using MongoDB.Driver;

namespace PharmaMqtt.Services
{
    public class MqttService : IHostedService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Every client Initialize creates is added here even if it never connected; Reconnect
        /// keeps retrying only while its client is still in this list.
        /// </summary>
        private List<MqttClient>? _mqttClients = new List<MqttClient>();
        private List<Broker> BrokerList = new List<Broker>();
        /// <summary>
        /// Reassigned for each broker in Initialize, so after it runs it holds only the last
        /// broker's topics.
        /// </summary>
        private List<string> TopicList = new List<string>();
        /// <summary>
        /// A single-slot semaphore, so only one received message is processed at a time across all
        /// clients.
        /// </summary>
        private readonly SemaphoreSlim _messageLock = new SemaphoreSlim(1, 1);

        public MqttService(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        /// <summary>
        /// Returns false only when creating the scope or loading brokers fails; an error for a
        /// single broker skips that broker and the result is still true.
        /// </summary>
        public async Task<bool> Initialize()
        {
            try
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    BrokerList = context.Brokers.ToList();
                    foreach (var broker in BrokerList)
                    {
                        try
                        {
                            TopicList = new List<string>();
                            // brokerTopicList is a local captured by the ConnectionClosed handler
                            // below. C# closures capture the variable, so the handler sees the
                            // reassignment further down and a reconnect resubscribes to this
                            // broker's own topics rather than whatever TopicList holds later.
                            List<string> brokerTopicList = TopicList;
                            MqttClient mqttClient = new MqttClient(broker.Address!);
                            mqttClient.MqttMsgPublishReceived += MqttMsgPublishReceived;
                            mqttClient.ConnectionClosed += (sender, e) =>
                            {
                                Reconnect(mqttClient, brokerTopicList);
                            };
                            // One failed attempt waits two seconds and exits the loop; the
                            // unconnected client is then handed to Reconnect below.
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
                            // Topics come from device parameters whose device belongs to this
                            // broker and that have a SubscribeTopicName; a broker with none gets
                            // an empty list and no subscriptions.
                            brokerTopicList = TopicList = context.DeviceParameters.Where(x => x.Devices.BrokerId == broker.Id && x.SubscribeTopicName != null).Select(x => x.SubscribeTopicName!).ToList();
                            Subscribe(mqttClient, TopicList);
                            _mqttClients!.Add(mqttClient!);
                            if (!mqttClient.IsConnected)
                            {
                                // Retrying runs on a pool thread, so Initialize, and with it host
                                // startup, moves on to the next broker.
                                _ = Task.Run(() => Reconnect(mqttClient, brokerTopicList));
                            }
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Each topic is subscribed separately at QoS 2. The try wraps the whole loop, so the first
        /// failure skips the remaining topics and is only written to the console.
        /// </summary>
        public void Subscribe(MqttClient mqttClient, List<string> topicList)
        {
            try
            {
                foreach (var Topic in topicList)
                {
                    mqttClient.Subscribe(new string[] { Topic }, new byte[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in MQTT Subscribe: " + ex.Message);
            }
        }
        /// <summary>
        /// Runs on the thread that raised ConnectionClosed or on a pool thread, blocking it with a
        /// five-second sleep between attempts, and resubscribes after each successful connect. The
        /// loop ends once the client is connected or once Restart has removed it from _mqttClients.
        /// </summary>
        private void Reconnect(MqttClient mqttClient, List<string> topicList)
        {
            try
            {
                while (!mqttClient.IsConnected && _mqttClients!.Contains(mqttClient))
                {
                    try
                    {
                        string ClientId = Guid.NewGuid().ToString();
                        mqttClient.Connect(ClientId);
                        Subscribe(mqttClient, topicList);
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(5000);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// The host awaits the returned task, so startup waits for every broker's first connection
        /// attempt; a false result is not turned into an error.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                return Initialize();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Clients stay in _mqttClients after disconnecting, and an exception from any Disconnect
        /// stops the loop and propagates to the host.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                foreach(var _mqttClient in _mqttClients!)
                {
                    _mqttClient?.Disconnect();
                }
                return Task.CompletedTask;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Disconnect errors are ignored so every client is tried. Clearing _mqttClients afterwards
        /// lets running Reconnect loops for the old clients exit at their next check. Initialize is
        /// not awaited, so Restart returns before the new clients are connected.
        /// </summary>
        public void Restart()
        {
            foreach(var _mqttClient in _mqttClients!) {
                try
                {
                    _mqttClient?.Disconnect();
                }
                catch
                {
                }
            }
            _mqttClients!.Clear();
            BrokerList = new List<Broker>();
            TopicList = new List<string>();
            Initialize();
        }
        /// <summary>
        /// The handler only queues work and returns at once, so the client's receive thread is not
        /// held while the message is stored and processed. Queued messages never overlap, but this
        /// code does not fix the order in which they take the lock.
        /// </summary>
        private void MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            Task.Run(async () =>
            {
                await _messageLock.WaitAsync();
                try
                {
                    var client = sender as MqttClient;
                    if (client != null)
                    {
                        string message = Encoding.UTF8.GetString(e.Message);
                        // Invalid JSON throws into the catch below, which only logs it; a payload
                        // of JSON null returns without a reply. In both cases the finally still
                        // releases the lock.
                        MqttReceive? receiveData = JsonSerializer.Deserialize<MqttReceive>(message);
                        if (receiveData == null)
                        {
                            return;
                        }

                        using (var scope = _scopeFactory.CreateScope())
                        {
                            var receiveCollection = scope.ServiceProvider.GetRequiredService<IMongoCollection<MqttReceive>>();
                            var publishCollection = scope.ServiceProvider.GetRequiredService<IMongoCollection<MqttPublish>>();


                            // A reading is accepted only when DateTime, DeviceParameterId, Value
                            // and UniqueId are all present; any missing one falls through to the
                            // 400 reply at the end.
                            if (receiveData!.DateTime != null)
                            {
                                if (receiveData!.DeviceParameterId != null && receiveData!.Value != null && receiveData!.UniqueId != null)
                                {
                                    MqttReceive mqttReceive = new MqttReceive
                                    {
                                        DateTime = receiveData!.DateTime,
                                        DeviceParameterId = receiveData!.DeviceParameterId,
                                        Value = receiveData!.Value,
                                        UniqueId = receiveData!.UniqueId,
                                        IsSystem = receiveData!.IsSystem,
                                    };
                                    // A duplicate is the same DeviceParameterId at the same
                                    // DateTime. UniqueId is not part of the match, so a resend
                                    // under a new id is still rejected. The lock keeps this
                                    // find-then-insert from interleaving with another message
                                    // handled by this process.
                                    var existingMqttReceive = await receiveCollection.Find(x => x.DateTime == mqttReceive.DateTime && x.DeviceParameterId == mqttReceive.DeviceParameterId).FirstOrDefaultAsync();
                                    if (existingMqttReceive == null)
                                    {
                                        // The reading is stored before the aggregate services run,
                                        // and each of them gets the same mqttReceive instance and
                                        // services resolved from this one scope.
                                        await receiveCollection.InsertOneAsync(mqttReceive);
                                        var _mqttAlertService = scope.ServiceProvider.GetRequiredService<MqttAlertService>();
                                        var _mqttYearlyService = scope.ServiceProvider.GetRequiredService<MqttYearlyService>();
                                        var _mqttMonthlyService = scope.ServiceProvider.GetRequiredService<MqttMonthlyService>();
                                        var _mqttDailyService = scope.ServiceProvider.GetRequiredService<MqttDailyService>();
                                        var _mqttHourlyService = scope.ServiceProvider.GetRequiredService<MqttHourlyService>();
                                        var _mqttCurrentValueService = scope.ServiceProvider.GetRequiredService<MqttCurrentValueService>();
                                        // All six calculations run concurrently and the code waits
                                        // for all of them. If any throws, WhenAll rethrows, the
                                        // catch logs it and no reply is sent.
                                        await Task.WhenAll(
                                            Task.Run(() => { return _mqttAlertService.Calculate(mqttReceive); }),
                                            Task.Run(() => { return _mqttYearlyService.Calculate(mqttReceive); }),
                                            Task.Run(() => { return _mqttMonthlyService.Calculate(mqttReceive); }),
                                            Task.Run(() => { return _mqttDailyService.Calculate(mqttReceive); }),
                                            Task.Run(() => { return _mqttHourlyService.Calculate(mqttReceive); }),
                                            Task.Run(() => { return _mqttCurrentValueService.Calculate(mqttReceive); })
                                            );
                                        if (mqttReceive.IsSystem == true)
                                        {
                                            var update = Builders<MqttPublish>.Update
                                                .Set(x => x.Response, 200);
                                            // Marks the document MqttSendService stored under this
                                            // UniqueId as handled; the sender's later write of 100
                                            // filters on Response == null and so cannot undo this.
                                            publishCollection.UpdateOne(x => x.UniqueId == mqttReceive.UniqueId, update);
                                        }

                                        MqttPublish mqttPublish = new MqttPublish
                                        {
                                            DateTime = receiveData!.DateTime,
                                            DeviceParameterId = receiveData!.DeviceParameterId,
                                            Value = receiveData!.Value,
                                            UniqueId = receiveData!.UniqueId,
                                            Response = 200,
                                            IsSystem = receiveData!.IsSystem,
                                        };

                                        string jsonData2 = System.Text.Json.JsonSerializer.Serialize(mqttPublish);
                                        byte[] data2 = Encoding.UTF8.GetBytes(jsonData2);

                                        // Replies go to the fixed topic Response on the broker
                                        // that delivered the message, at QoS 2 and retained, so
                                        // that topic keeps only the latest reply.
                                        client.Publish("Response", data2, MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
                                        return;
                                    }
                                    else
                                    {
                                        // A duplicate is answered with 500, and nothing is stored
                                        // or recalculated.
                                        MqttPublish mqttPublish = new MqttPublish
                                        {
                                            DateTime = receiveData!.DateTime,
                                            DeviceParameterId = receiveData!.DeviceParameterId,
                                            Value = receiveData!.Value,
                                            UniqueId = receiveData!.UniqueId,
                                            Response = 500,
                                            IsSystem = receiveData!.IsSystem,
                                        };

                                        string jsonData2 = System.Text.Json.JsonSerializer.Serialize(mqttPublish);
                                        byte[] data2 = Encoding.UTF8.GetBytes(jsonData2);

                                        client.Publish("Response", data2, MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
                                        return;
                                    }
                                }

                            }
                            // Reached when DateTime or one of the required fields is missing; the
                            // 400 reply echoes whatever the payload held, nulls included.
                            MqttPublish mqttPublish2 = new MqttPublish
                            {
                                DateTime = receiveData!.DateTime,
                                DeviceParameterId = receiveData!.DeviceParameterId,
                                Value = receiveData!.Value,
                                UniqueId = receiveData!.UniqueId,
                                Response = 400,
                                IsSystem = receiveData!.IsSystem,
                            };

                            string jsonData3 = System.Text.Json.JsonSerializer.Serialize(mqttPublish2);
                            byte[] data3 = Encoding.UTF8.GetBytes(jsonData3);

                            client.Publish("Response", data3, MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, true);
                            return;

                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error in MQTT Message Handling: " + ex.Message);
                }
                finally
                {
                    _messageLock.Release();
                }
            });
        }


    }
}
