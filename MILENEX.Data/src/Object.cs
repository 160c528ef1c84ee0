/*
 * Maps a typed node in a tree of objects. Each row names its type and optional parent, and its
 * values, child objects and source are reached through associations keyed by its ID.
 */
using LinqToDB.Mapping;
using System;
using System.Collections.Generic;
using LinqToDB.Metadata;
using JsonProperty = Newtonsoft.Json.JsonPropertyAttribute;

namespace MILENEX.Data
{
    [Table("Object")]
    public class Object
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// A null ParentID marks a root; Childs follows the same key in reverse and lists the rows
        /// whose ParentID is this ID.
        /// </summary>
        [Column(Name = "ParentID"), Nullable]
        public Guid? ParentID { get; set; }

        [Association(ThisKey = nameof(ParentID), OtherKey = nameof(Data.Object.ID))]
        public Object Parent { get; set; }

        [Column(Name = "TypeID"), NotNull]
        public Guid TypeID { get; set; }

        [Association(ThisKey = nameof(TypeID), OtherKey = nameof(Data.Type.ID))]
        public Type Type { get; set; }

        [Association(ThisKey = nameof(ID), OtherKey = nameof(ObjectValue.ObjectID))]
        public List<ObjectValue> Values { get; set; }

        [Association(ThisKey = nameof(ID), OtherKey = nameof(Object.ParentID))]
        public List<Object> Childs { get; set; }

        [Association(ThisKey = nameof(ID), OtherKey = nameof(Source.ObjectID))]
        public Source Source { get; set; }
    }
}
