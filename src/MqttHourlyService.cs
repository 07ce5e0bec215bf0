/*
 * Keeps running statistics for each device parameter in the Hourly collection, one document per
 * calendar hour. It uses the same lookup, seed and incremental update as the daily aggregation,
 * with Hour added to the match key. If several documents share a key, FirstOrDefault picks one and
 * only that one is updated.
 */
using MongoDB.Driver;
using PharmaCommon.Models.MongoDb;

namespace PharmaMqtt.Services
{
    public class MqttHourlyService
    {
        readonly IMongoCollection<Hourly> _collection;

        public MqttHourlyService(IMongoDatabase database)
        {
            _collection = database.GetCollection<Hourly>("Hourly");
        }

        public async Task Calculate(MqttReceive MqttReceive)
        {
            // Hour is taken from the reading's own timestamp, so the bucket follows whatever time
            // that DateTime carries. A null timestamp throws at .Value.
            var ExistingHourly = _collection.Find(x => x.Year == MqttReceive.DateTime.Value.Year && x.Month == MqttReceive.DateTime.Value.Month && x.Day == MqttReceive.DateTime.Value.Day && x.Hour == MqttReceive.DateTime.Value.Hour && x.DeviceParameterId == MqttReceive.DeviceParameterId).FirstOrDefault();

            double doubleValueOrZero = Convert.ToDouble(MqttReceive.Value);

            if (ExistingHourly == null)
            {
                Hourly hourly = new Hourly { DeviceParameterId = MqttReceive.DeviceParameterId, DateTime = MqttReceive.DateTime, Year = MqttReceive.DateTime.Value.Year, Month = MqttReceive.DateTime.Value.Month, Day = MqttReceive.DateTime.Value.Day, Hour = MqttReceive.DateTime.Value.Hour, Count = 1, Sum = doubleValueOrZero, Avg = doubleValueOrZero, Min = doubleValueOrZero, Max = doubleValueOrZero, Variance = 0, StandardDeviation = 0 };
                _collection.InsertOne(hourly);
            }
            else
            {
                var Count = ExistingHourly.Count + 1;
                var Sum = ExistingHourly.Sum + doubleValueOrZero;
                var Avg = Sum / Count;
                // Variance is never recomputed from raw readings. It is carried forward from the
                // stored value and Count, so each reading must be passed to Calculate exactly
                // once, or it is counted again.
                var SumOfSquares = ExistingHourly.Variance * ExistingHourly.Count;
                var NewSumOfSquares = SumOfSquares + (doubleValueOrZero - ExistingHourly.Avg) * (doubleValueOrZero - Avg);
                var VarianceFinal = NewSumOfSquares / Count;
                var StandardDeviation = Math.Sqrt(Convert.ToDouble(VarianceFinal));

                // Min and Max compare the new value only with the stored extremes, so no earlier
                // readings need to be kept.
                var update = Builders<Hourly>.Update.Set(x => x.Count, Count).Set(x => x.Sum, Sum).Set(x => x.Avg, Avg).Set(x => x.Min, doubleValueOrZero < ExistingHourly.Min ? doubleValueOrZero : ExistingHourly.Min).Set(x => x.Max, doubleValueOrZero > ExistingHourly.Max ? doubleValueOrZero : ExistingHourly.Max).Set(x => x.Variance, VarianceFinal).Set(x => x.StandardDeviation, StandardDeviation);

                _collection.UpdateOne(x => x.Id == ExistingHourly.Id, update);
            }
        }
    }
}
