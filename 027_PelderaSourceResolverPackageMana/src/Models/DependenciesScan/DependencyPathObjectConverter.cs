/*
 * Converts a DependencyPath tree to and from nested JSON objects. Each property name is a child's
 * Guid, each value is that child's subtree, and an empty object is a leaf.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Reflection;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan
{
    public sealed class DependencyPathObjectConverter : CustomCreationConverter<DependencyPath>
    {
        public override DependencyPath Create(Type objectType) => new DependencyPath();

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load JObject from stream
            var jObject = JObject.Load(reader);

            // Create target object based on JObject
            var target = Create(objectType);

            // Populate the object
            foreach (var value in jObject.Properties().ToList())
            {
                // Guid.Parse throws on a name that is not a Guid. ToObject goes back through this
                // converter by way of the type's attribute, so the whole tree is read recursively.
                target.Children.Add(Guid.Parse(value.Name),value.Value.ToObject<DependencyPath>());
            }

            return target;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            // DependencyPath declares only Children, which is skipped, so this loop writes
            // nothing; an added property would be written under its own name and then fed to
            // Guid.Parse on reading.
            foreach (var t in value.GetType().GetProperties())
            {
                if (t.Name == nameof(DependencyPath.Children))
                {
                    continue;
                }
                writer.WritePropertyName(t.Name);
                var val = t.GetValue(value);
                serializer.Serialize(writer,val);
            }
            
            var children = ((DependencyPath) value).Children;

            foreach (var (key, childPath) in children)
            {
                // Guid.ToString gives the hyphenated form that Guid.Parse reads back.
                writer.WritePropertyName(key.ToString());
                serializer.Serialize(writer, childPath);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// CustomCreationConverter reports CanWrite false by default, so this override is what
        /// makes the serializer call WriteJson.
        /// </summary>
        public override bool CanWrite => true;
    }
}
