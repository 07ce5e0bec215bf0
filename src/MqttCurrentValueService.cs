/*
 * Keeps one CurrentValue document per device parameter in the Mongo "CurrentValue" collection,
 * holding its latest reading. The first reading inserts the document; later ones update its time
 * and value in place.
 */
using PharmaCommon.Models.MongoDb;
using MongoDB.Driver;

namespace PharmaMqtt.Services
{
    public class MqttCurrentValueService
    {
        private readonly IMongoCollection<CurrentValue> _collection;
        public MqttCurrentValueService(IMongoDatabase database)
        {
            _collection = database.GetCollection<CurrentValue>("CurrentValue");
        }
        public async Task Calculate(MqttReceive MqttReceive)
        {
            CurrentValue ExistingCurrentValue = _collection.Find(x => x.DeviceParameterId == MqttReceive.DeviceParameterId).FirstOrDefault();

            // With no document yet for this parameter, the reading is stored whatever its time.
            if (ExistingCurrentValue == null)
            {
                CurrentValue NewCurrentValue = new CurrentValue
                {
                    DeviceParameterId = MqttReceive.DeviceParameterId,
                    DateTime = MqttReceive.DateTime,
                    Value = MqttReceive.Value,
                };
                _collection.InsertOne(NewCurrentValue);
            }
            else
            {
                // The update's filter pins the document found above by Id. With a stored time of
                // 10:00, a reading at 09:59 matches nothing and leaves it unchanged, and so does
                // one at exactly 10:00, because the comparison is strict.
                var update = Builders<CurrentValue>.Update
                    .Set(x => x.DateTime, MqttReceive.DateTime)
                    .Set(x => x.Value, MqttReceive.Value);

                // Only a newer reading replaces the stored one; an older one arriving later does not.
                _collection.UpdateOne(x => x.Id == ExistingCurrentValue.Id && x.DateTime < MqttReceive.DateTime, update);
            }
        }
    }
}
