/*
 * Maps a user configuration row with a code, a status, required binary Data and an optional info
 * message. CreateDate, UpdateDate and Version are marked NotColumn, so they are never read from or
 * written to the table. They hold their defaults until code sets them.
 */
using LinqToDB.Mapping;
using System;

namespace MILENEX.Data
{
    public class UserConfig
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column("Code")]
        public string Code { get; set; }

        [Column("Status")]
        public string Status { get; set; }

        [NotColumn]
        public DateTime CreateDate { get; set; }

        [NotColumn]
        public DateTime UpdateDate { get; set; }

        [Column(Name = "Data"), NotNull]
        public byte[] Data { get; set; }

        [Column("InfoMessage"), Nullable]
        public string InfoMessage { get; set; }

        [NotColumn]
        public string Version { get; set; }
    }
}
