using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MongoDB.Bson;
using MongoDB.Driver;
using PharmaCommon.Data;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.Setting;
using PharmaMqtt.Services;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using Xunit;

namespace PharmaMqtt.Tests
{
    // Each test builds the service's own host with a SQLite file and a Mongo database of its own, and talks
    // to it over mosquitto and the Mongo stand-in that stubs/services.sh starts.
    public class ServiceTests : IDisposable
    {
        static readonly string MqttHost = Environment.GetEnvironmentVariable("MQTT_HOST") ?? "localhost";
        readonly string _run = Guid.NewGuid().ToString("N");
        readonly IHost _host;
        readonly IMongoDatabase _database;
        readonly MqttClient _client = new MqttClient(MqttHost);
        readonly ConcurrentQueue<MqttMsgPublishEventArgs> _messages = new();

        public ServiceTests()
        {
            _host = Program.CreateHostBuilder(new[] { $"--ConnectionStrings:DefaultConnection=Data Source={Path.Combine(Path.GetTempPath(), _run)}.db", $"--MongoDb:DatabaseName=test{_run}" }).Build();
            using (var scope = _host.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
            }
            _database = _host.Services.GetRequiredService<IMongoDatabase>();
            _client.MqttMsgPublishReceived += (sender, e) => _messages.Enqueue(e);
            _client.Connect(_run);
            _client.Subscribe(new[] { "Response" }, new[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });
        }

        public void Dispose()
        {
            _host.StopAsync().Wait();
            _host.Dispose();
            _client.Disconnect();
        }

        long AddParameter(string topic, double? minValue = null, double? maxValue = null, bool newBroker = false)
        {
            using var scope = _host.Services.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var parameter = new DeviceParameter { SubscribeTopicName = topic, PublishTopicName = topic, MinValue = minValue, MaxValue = maxValue, Devices = new Device { Brokers = (newBroker ? null : context.Brokers.FirstOrDefault()) ?? new Broker { Address = MqttHost } } };
            context.DeviceParameters.Add(parameter);
            context.SaveChanges();
            return parameter.Id;
        }

        static MqttReceive Reading(long id, int hour, int minute, string value) =>
            new MqttReceive { DateTime = new DateTime(2026, 12, 13, hour, minute, 0), DeviceParameterId = id, Value = value, UniqueId = Guid.NewGuid().ToString() };

        // Publishes one reading and waits for its answer on Response, which is retained, so it is matched.
        int? Send(string topic, MqttReceive reading, bool retain = false)
        {
            _client.Publish(topic, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reading)), MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE, retain);
            return Until(() => _messages.Where(m => m.Topic == "Response").Select(m => JsonSerializer.Deserialize<MqttPublish>(m.Message)!)
                .FirstOrDefault(r => r.UniqueId == reading.UniqueId && r.DateTime == reading.DateTime)).Response;
        }

        static T Until<T>(Func<T?> get)
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                var value = get();
                if (value != null) return value;
            }
            throw new TimeoutException();
        }

        List<BsonDocument> All(string collection) => _database.GetCollection<BsonDocument>(collection).Find(FilterDefinition<BsonDocument>.Empty).ToList();

        [Fact]
        public async Task Reading_is_stored_once_and_incomplete_one_is_refused()
        {
            var id = AddParameter(_run);
            await _host.StartAsync();

            Assert.Equal(200, Send(_run, Reading(id, 10, 15, "21.5")));
            Assert.Equal("21.5", Assert.Single(All("MqttReceive"))["Value"]);
            foreach (var collection in new[] { "Hourly", "Daily", "Monthly", "Yearly" })
            {
                Assert.Equal(1, Assert.Single(All(collection))["Count"]);
            }
            Assert.Equal("21.5", Assert.Single(All("CurrentValue"))["Value"]);

            Assert.Equal(500, Send(_run, Reading(id, 10, 15, "22")));
            var incomplete = new MqttReceive { DateTime = DateTime.UtcNow, DeviceParameterId = id, Value = "22" };
            Assert.Equal(400, Send(_run, incomplete));
            Assert.Single(All("MqttReceive"));
        }

        [Fact]
        public async Task Statistics_run_over_each_hour_day_month_and_year()
        {
            var id = AddParameter(_run);
            await _host.StartAsync();

            foreach (var (minute, value) in new[] { (5, "1"), (10, "3"), (15, "5") })
            {
                Assert.Equal(200, Send(_run, Reading(id, 10, minute, value)));
            }
            var expected = new Dictionary<string, double> { ["Count"] = 3, ["Sum"] = 9, ["Avg"] = 3, ["Min"] = 1, ["Max"] = 5, ["Variance"] = 8.0 / 3, ["StandardDeviation"] = Math.Sqrt(8.0 / 3) };
            foreach (var collection in new[] { "Hourly", "Daily", "Monthly", "Yearly" })
            {
                var statistics = Assert.Single(All(collection));
                foreach (var (name, value) in expected)
                {
                    Assert.Equal(value, statistics[name].ToDouble(), 9);
                }
            }

            Assert.Equal(200, Send(_run, Reading(id, 11, 0, "7")));
            Assert.Equal(new[] { 10, 11 }, All("Hourly").Select(x => x["Hour"].ToInt32()).Order());
            Assert.Equal(4, Assert.Single(All("Daily"))["Count"]);

            // Readings that arrive together are all counted.
            var together = await Task.WhenAll(Enumerable.Range(0, 5).Select(minute => Task.Run(() => Send(_run, Reading(id, 12, minute, "2")))));
            Assert.All(together, response => Assert.Equal(200, response));
            Assert.Equal(9, Assert.Single(All("Daily"))["Count"]);
        }

        [Fact]
        public async Task Value_outside_the_limits_raises_an_alert()
        {
            var id = AddParameter(_run, 2, 4);
            await _host.StartAsync();

            Send(_run, Reading(id, 10, 0, "5"));
            Send(_run, Reading(id, 10, 1, "1"));
            Send(_run, Reading(id, 10, 2, "3"));
            Assert.Equal(new[] { "5", "1" }, All("Alert").Select(x => x["Value"].AsString));
        }

        [Fact]
        public async Task Only_a_newer_reading_replaces_the_current_value()
        {
            var id = AddParameter(_run);
            await _host.StartAsync();

            Send(_run, Reading(id, 10, 0, "1"));
            Send(_run, Reading(id, 11, 0, "2"));
            Send(_run, Reading(id, 10, 30, "3"));
            var current = Assert.Single(All("CurrentValue"));
            Assert.Equal("2", current["Value"]);
            Assert.Equal(11, current["DateTime"].ToUniversalTime().Hour);
        }

        [Fact]
        public async Task Published_value_is_echoed_back_and_answered_200()
        {
            var id = AddParameter(_run);
            await _host.StartAsync();
            _client.Subscribe(new[] { _run }, new[] { MqttMsgBase.QOS_LEVEL_EXACTLY_ONCE });

            int Open() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == 1883 && c.State == TcpState.Established);
            var open = Open();

            await _host.Services.GetRequiredService<MqttSendService>().Publish(id, "4.5", 1797156000000);
            Assert.Equal(open, Open());

            var published = Until(() => _database.GetCollection<MqttPublish>("MqttPublish").Find(x => x.Response == 200).FirstOrDefault());
            Assert.True(published.IsSystem);
            Assert.Contains(_messages, m => m.Topic == _run && Encoding.UTF8.GetString(m.Message).Contains(published.UniqueId!));
        }

        [Fact]
        public async Task Restart_hears_a_parameter_added_after_the_start()
        {
            AddParameter(_run);
            await _host.StartAsync();
            var id = AddParameter(_run + "/added");

            _host.Services.GetRequiredService<MqttService>().Restart();
            Assert.Equal(200, Send(_run + "/added", Reading(id, 10, 0, "1")));
        }

        [Fact]
        public async Task Dropped_client_subscribes_again_to_its_own_broker_topics()
        {
            var id = AddParameter(_run);
            AddParameter(_run + "/second", newBroker: true);
            await _host.StartAsync();
            var clients = (List<MqttClient>)typeof(MqttService).GetField("_mqttClients", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_host.Services.GetRequiredService<MqttService>())!;

            // A client with the same id makes the broker drop the first broker's client.
            var taker = new MqttClient(MqttHost);
            taker.Connect(clients[0].ClientId);
            taker.Disconnect();
            Assert.Equal(200, Send(_run, Reading(id, 10, 0, "1"), retain: true));
        }
    }
}
