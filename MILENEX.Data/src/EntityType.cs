/*
 * Maps a lookup row pairing an ID with an optional name and code for an entity type.
 */
using LinqToDB.Mapping;
using System;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    public class EntityType
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        [Column, Nullable]
        public string Name { get; set; }

        [Column, Nullable]
        public string Code { get; set; }
    }
}
