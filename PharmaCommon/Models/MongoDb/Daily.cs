using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace PharmaCommon.Models.MongoDb
{
    public class Daily
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string? Id { get; set; }
        public long? DeviceParameterId { get; set; }
        public DateTime? DateTime { get; set; }
        public int? Year { get; set; }
        public int? Month { get; set; }
        public int? Day { get; set; }
        public long? Count { get; set; }
        public double? Sum { get; set; }
        public double? Avg { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public double? Variance { get; set; }
        public double? StandardDeviation { get; set; }
    }
}
