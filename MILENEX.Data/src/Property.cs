/*
 * Maps a Property definition: its name and display name, and the Type that owns it through TypeID.
 * When PropertyTypeID is set, it also links the Type of its values, and IsEnum and IsList are
 * nullable flags on it.
 */
using LinqToDB.Mapping;
using System;

namespace MILENEX.Data
{
    public class Property
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column(Name = "Name", Length = 200), NotNull]
        public string Name { get; set; }

        [Column(Name = "TypeID"), NotNull]
        public Guid TypeID { get; set; }

        [Association(ThisKey = "TypeID", OtherKey = "ID")]
        public Type Type { get; set; }

        [Column(Name = "DisplayName", Length = 200), NotNull]
        public string DisplayName { get; set; }

        [Column(Name = "TypeName", Length = 200), Nullable]
        public string TypeName { get; set; }

        [Column(Name = "IsEnum"), Nullable]
        public bool? IsEnum { get; set; }

        [Column(Name = "IsList"), Nullable]
        public bool? IsList { get; set; }

        [Column(Name = "PropertyTypeID"), Nullable]
        public Guid? PropertyTypeID { get; set; }

        [Association(ThisKey = "PropertyTypeID", OtherKey = "ID")]
        public Type PropertyType { get; set; }

        /// <summary>
        /// Value and IsVirtual are runtime-only, because NotColumn keeps them out of reads and
        /// writes. They hold their defaults until code sets them.
        /// </summary>
        [NotColumn]
        public object Value { get; set; }

        [NotColumn]
        public bool IsVirtual { get; set; }
    }
}
