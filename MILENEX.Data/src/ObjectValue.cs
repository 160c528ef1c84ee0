/*
 * Maps one row of the ObjectValue table, which holds the value of one Property on one Object. The
 * row links the two by their IDs and stores the value as text.
 */
using LinqToDB.Mapping;
using System;

namespace MILENEX.Data
{
    [Table(Name = "ObjectValue")]
    public class ObjectValue
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column(Name = "ObjectID"), NotNull]
        public Guid ObjectID { get; set; }

        [Column(Name = "PropertyID"), NotNull]
        public Guid PropertyID { get; set; }

        [Association(ThisKey = "ObjectID", OtherKey = "ID")]
        public Object Object { get; set; }
        
        [Association(ThisKey = "PropertyID", OtherKey = "ID")]
        public Property Property { get; set; }

        /// <summary>
        /// Kept as text in a nullable column, so a missing value reads back as null.
        /// </summary>
        [Column(Name = "Value"), Nullable]
        public string Value { get; set; }
    }
}
