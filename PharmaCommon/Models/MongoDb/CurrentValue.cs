using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace PharmaCommon.Models.MongoDb
{
    public class CurrentValue
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string? Id { get; set; }
        public long? DeviceParameterId { get; set; }
        public DateTime? DateTime { get; set; }
        public string? Value { get; set; }
    }
}
