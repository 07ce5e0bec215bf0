/*
 * Checks each received reading against the minimum and maximum of its device parameter, which are
 * loaded from the relational context. When the reading falls outside them, it records an Alert
 * document in the Mongo "Alert" collection; readings for unknown parameters are dropped silently.
 */
using PharmaCommon.Data;
using PharmaCommon.Models.MongoDb;
using MongoDB.Driver;

namespace PharmaMqtt.Services
{
    public class MqttAlertService
    {
        private readonly IMongoCollection<Alert> _collection;
        private readonly ApplicationDbContext _dbContext;
        public MqttAlertService(IMongoDatabase database, ApplicationDbContext dbContext)
        {
            _collection = database.GetCollection<Alert>("Alert");
            _dbContext = dbContext;
        }
        public async Task Calculate(MqttReceive MqttReceive)
        {
            var DeviceParameter = _dbContext.DeviceParameters.Where(x => x.Id == MqttReceive.DeviceParameterId).FirstOrDefault();
            // Both limits are inclusive for passing: with MinValue 2 and MaxValue 8, a reading of
            // 8 raises nothing, while 9.5 exceeds 8 and is alerted.
            var doubleValueOrZero = Convert.ToDouble(MqttReceive.Value);

            // A limit that is not set is not checked: comparing with null is false.
            if (DeviceParameter != null && (doubleValueOrZero < DeviceParameter.MinValue || doubleValueOrZero > DeviceParameter.MaxValue))
            {
                Alert NewAlert = new Alert
                {
                    DeviceParameterId = MqttReceive.DeviceParameterId,
                    DateTime = MqttReceive.DateTime,
                    Value = MqttReceive.Value,
                };
                _collection.InsertOne(NewAlert);
            }
        }
    }
}
