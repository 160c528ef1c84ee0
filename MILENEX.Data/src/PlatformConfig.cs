/*
 * Maps a row of platform settings keyed by a Guid; with no Table attribute, LinqToDB takes the
 * table name from the class name.
 */
using LinqToDB.Mapping;
using System;

namespace MILENEX.Data
{
    public class PlatformConfig
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column(Name = "SDKVersion"), Nullable]
        public string SDKVersion { get; set; }
    }
}
