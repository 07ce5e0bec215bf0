/*
 * Keeps a running summary per year for each device parameter: count, sum, average, min, max,
 * population variance and standard deviation. Calculate finds the document for the reading's year
 * and either creates it from the first value or folds the new value in with an incremental update,
 * so past readings never need to be read again.
 */
using PharmaCommon.Data;
using PharmaCommon.Models.MongoDb;
using PharmaCommon.Models.Setting;
using MongoDB.Driver;

namespace PharmaMqtt.Services
{
    public class MqttYearlyService
    {
        private readonly IMongoCollection<Yearly> _collection;
        public MqttYearlyService(IMongoDatabase database)
        {
            _collection = database.GetCollection<Yearly>("Yearly");
        }
        public async Task Calculate(MqttReceive MqttReceive)
        {
            // DateTime must be set; MqttService only calls this for readings that have one.
            Yearly ExistingYearly = _collection.Find(x => x.Year == MqttReceive.DateTime!.Value.Year && x.DeviceParameterId == MqttReceive.DeviceParameterId).FirstOrDefault();
            // A null Value converts to 0, while non-numeric text throws FormatException.
            var doubleValueOrZero = Convert.ToDouble(MqttReceive.Value);

            if (ExistingYearly == null)
            {
                Yearly NewYearly = new Yearly
                {
                    DeviceParameterId = MqttReceive.DeviceParameterId,
                    DateTime = MqttReceive.DateTime,
                    Year = MqttReceive.DateTime!.Value.Year,
                    Count = 1,
                    Sum = doubleValueOrZero,
                    Avg = doubleValueOrZero,
                    Min = doubleValueOrZero,
                    Max = doubleValueOrZero,
                    Variance = 0,
                    StandardDeviation = 0,
                };
                // DateTime keeps the first reading's timestamp for the year and is never updated
                // afterwards.
                _collection.InsertOne(NewYearly);
            }
            else
            {
                long? NewCount = ExistingYearly.Count + 1;
                double? NewSum = ExistingYearly.Sum + doubleValueOrZero;
                double? NewAvg = NewSum / NewCount;
                // Incremental population-variance update. With Count 1, Avg 10, Variance 0 and a
                // new value of 20, NewAvg is 15 and NewVariance is (0×1 + 10×5)/2 = 25, giving a
                // standard deviation of 5.
                double? NewVariance = (ExistingYearly.Variance * ExistingYearly.Count + (doubleValueOrZero - ExistingYearly.Avg) * (doubleValueOrZero - NewAvg)) / NewCount;
                double StandardDeviation = Math.Sqrt(Convert.ToDouble(NewVariance));

                var update = Builders<Yearly>.Update
                    .Set(x => x.Count, NewCount)
                    .Set(x => x.Sum, NewSum)
                    .Set(x => x.Avg, NewAvg)
                    .Set(x => x.Min, doubleValueOrZero < ExistingYearly.Min ? doubleValueOrZero : ExistingYearly.Min)
                    .Set(x => x.Max, doubleValueOrZero > ExistingYearly.Max ? doubleValueOrZero : ExistingYearly.Max)
                    .Set(x => x.Variance, NewVariance)
                    .Set(x => x.StandardDeviation, StandardDeviation)
                    ;

                _collection.UpdateOne(x => x.Id == ExistingYearly.Id, update);

            }
        }
    }
}
