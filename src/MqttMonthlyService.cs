/*
 * Accumulates monthly statistics per device parameter in the Monthly collection, keyed by
 * DeviceParameterId and the reading's year and month. A reading with no matching document inserts
 * a seed with Count 1 and zero variance. Otherwise the stored totals are combined with the new
 * value and written back in one UpdateOne on the document's Id.
 */
using MongoDB.Driver;
using PharmaCommon.Models.MongoDb;

namespace PharmaMqtt.Services
{
    public class MqttMonthlyService
    {
        readonly IMongoCollection<Monthly> _collection;

        public MqttMonthlyService(IMongoDatabase database)
        {
            _collection = database.GetCollection<Monthly>("Monthly");
        }

        public async Task Calculate(MqttReceive MqttReceive)
        {
            // No Day field is matched or stored, so every reading in a calendar month lands in the
            // same document.
            var ExistingMonthly = _collection.Find(x => x.Year == MqttReceive.DateTime.Value.Year && x.Month == MqttReceive.DateTime.Value.Month && x.DeviceParameterId == MqttReceive.DeviceParameterId).FirstOrDefault();

            double doubleValueOrZero = Convert.ToDouble(MqttReceive.Value);

            if (ExistingMonthly == null)
            {
                Monthly monthly = new Monthly { DeviceParameterId = MqttReceive.DeviceParameterId, DateTime = MqttReceive.DateTime, Year = MqttReceive.DateTime.Value.Year, Month = MqttReceive.DateTime.Value.Month, Count = 1, Sum = doubleValueOrZero, Avg = doubleValueOrZero, Min = doubleValueOrZero, Max = doubleValueOrZero, Variance = 0, StandardDeviation = 0 };
                _collection.InsertOne(monthly);
            }
            else
            {
                var Count = ExistingMonthly.Count + 1;
                var Sum = ExistingMonthly.Sum + doubleValueOrZero;
                // Avg is derived from the running Sum rather than shifted from the old mean, so
                // Sum must stay in step with Count. Example: Sum 6 at Count 2 plus a reading of 9
                // gives Sum 15, Count 3 and Avg 5.
                var Avg = Sum / Count;
                var SumOfSquares = ExistingMonthly.Variance * ExistingMonthly.Count;
                var NewSumOfSquares = SumOfSquares + (doubleValueOrZero - ExistingMonthly.Avg) * (doubleValueOrZero - Avg);
                var VarianceFinal = NewSumOfSquares / Count;
                var StandardDeviation = Math.Sqrt(Convert.ToDouble(VarianceFinal));

                var update = Builders<Monthly>.Update.Set(x => x.Count, Count).Set(x => x.Sum, Sum).Set(x => x.Avg, Avg).Set(x => x.Min, doubleValueOrZero < ExistingMonthly.Min ? doubleValueOrZero : ExistingMonthly.Min).Set(x => x.Max, doubleValueOrZero > ExistingMonthly.Max ? doubleValueOrZero : ExistingMonthly.Max).Set(x => x.Variance, VarianceFinal).Set(x => x.StandardDeviation, StandardDeviation);

                // The filter targets the document found earlier by its Id, so the lookup and this
                // write are two separate round trips.
                _collection.UpdateOne(x => x.Id == ExistingMonthly.Id, update);
            }
        }
    }
}
