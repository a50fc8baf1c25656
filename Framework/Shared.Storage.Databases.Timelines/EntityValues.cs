using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Shared.Storage.Databases.Timelines
{
    /// <summary>
    /// The field values of one entity in a change, by field name.
    /// </summary>
    public class EntityValues : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public object this[string name]
        {
            get { return _values.TryGetValue(name, out var value) ? value : null; }
            set { _values[name] = value; }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Writes EntityValues as a JSON object of its fields and reads it back, each value as the
    /// plain value of its JSON token.
    /// </summary>
    public class EntityValuesConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(EntityValues);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var field in (EntityValues)value)
            {
                writer.WritePropertyName(field.Key);
                serializer.Serialize(writer, field.Value);
            }
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            var values = new EntityValues();
            foreach (var property in JObject.Load(reader).Properties())
                values[property.Name] = property.Value is JValue value ? value.Value : property.Value.ToObject<object>();
            return values;
        }
    }
}
