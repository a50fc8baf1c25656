/*
 * Converts a schema type and its chain of base schemas to and from the V3 wire form, recursing
 * through each base.
 */
using System;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3TimelineSchemaResource
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public V3TimelineSchemaResource BaseSchema { get; set; }

        public static V3TimelineSchemaResource Create(ChangeLogSchemaType schemaType)
        {
            // Recursion ends at a null base. For example, schema B based on A becomes {B, base {A,
            // base null}}.
            return schemaType == null ? null : new V3TimelineSchemaResource
            {
                Name = schemaType.Name,
                Version = schemaType.Version.ToString(),
                BaseSchema = Create(schemaType.BaseType)
            };
        }

        public ChangeLogSchemaType CreateSchemaType()
        {
            // The chain is rebuilt from the innermost base outward. Version.Parse throws if
            // Version is null or not a valid version string.
            return new ChangeLogSchemaType(BaseSchema?.CreateSchemaType(), Name, System.Version.Parse(Version));
        }
    }
}
