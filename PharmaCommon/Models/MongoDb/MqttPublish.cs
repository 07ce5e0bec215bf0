using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace PharmaCommon.Models.MongoDb
{
    public class MqttPublish
    {
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string? Id { get; set; }
        public long? DeviceParameterId { get; set; }
        public DateTime? DateTime { get; set; }
        public string? Value { get; set; }
        public string? UniqueId { get; set; }
        public bool? IsSystem { get; set; }
        public int? Response { get; set; }
    }
}
