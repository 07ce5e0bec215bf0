/*
 * Folds each received reading into one running-statistics document per device parameter per
 * calendar day in the Daily collection. Calculate finds the day's document by DeviceParameterId
 * and the reading's year, month and day. When none exists it inserts a seed; otherwise it
 * recomputes count, sum, mean, min, max and spread from the stored values plus the new one.
 */
using MongoDB.Driver;
using PharmaCommon.Models.MongoDb;

namespace PharmaMqtt.Services
{
    public class MqttDailyService
    {
        readonly IMongoCollection<Daily> _collection;

        public MqttDailyService(IMongoDatabase database)
        {
            _collection = database.GetCollection<Daily>("Daily");
        }

        public async Task Calculate(MqttReceive MqttReceive)
        {
            // The calendar parts come from MqttReceive.DateTime.Value, so a reading without a
            // timestamp throws here before anything is read or written.
            var ExistingDaily = _collection.Find(x => x.Year == MqttReceive.DateTime.Value.Year && x.Month == MqttReceive.DateTime.Value.Month && x.Day == MqttReceive.DateTime.Value.Day && x.DeviceParameterId == MqttReceive.DeviceParameterId).FirstOrDefault();

            double doubleValueOrZero = Convert.ToDouble(MqttReceive.Value);

            if (ExistingDaily == null)
            {
                // A first reading seeds Count 1 with zero spread. DateTime keeps this first
                // reading's timestamp because the update branch never sets it.
                Daily daily = new Daily { DeviceParameterId = MqttReceive.DeviceParameterId, DateTime = MqttReceive.DateTime, Year = MqttReceive.DateTime.Value.Year, Month = MqttReceive.DateTime.Value.Month, Day = MqttReceive.DateTime.Value.Day, Count = 1, Sum = doubleValueOrZero, Avg = doubleValueOrZero, Min = doubleValueOrZero, Max = doubleValueOrZero, Variance = 0, StandardDeviation = 0};
                _collection.InsertOne(daily);
            }
            else
            {
                var Count = ExistingDaily.Count + 1;
                var Sum = ExistingDaily.Sum + doubleValueOrZero;
                var Avg = Sum / Count;
                // Stored Variance is the population variance, so multiplying it by the old Count
                // recovers the sum of squared deviations. The next line grows that sum by (x - old
                // mean)(x - new mean). Example: Count 1, Avg 2 and a new reading of 4 give Avg 3,
                // a sum of 2, Variance 1 and a deviation of 1.
                var SumOfSquares = ExistingDaily.Variance * ExistingDaily.Count;
                var NewSumOfSquares = SumOfSquares + (doubleValueOrZero - ExistingDaily.Avg) * (doubleValueOrZero - Avg);
                var VarianceFinal = NewSumOfSquares / Count;
                var StandardDeviation = Math.Sqrt(Convert.ToDouble(VarianceFinal));

                var update = Builders<Daily>.Update.Set(x => x.Count, Count).Set(x => x.Sum, Sum).Set(x => x.Avg, Avg).Set(x => x.Min, doubleValueOrZero < ExistingDaily.Min ? doubleValueOrZero: ExistingDaily.Min).Set(x => x.Max, doubleValueOrZero > ExistingDaily.Max ? doubleValueOrZero : ExistingDaily.Max).Set(x => x.Variance, VarianceFinal).Set(x => x.StandardDeviation, StandardDeviation);

                _collection.UpdateOne(x => x.Id == ExistingDaily.Id, update);
            }
        }
    }
}
