/*
 * Maps a named directory that groups files; each file points back to it through its DirectoryID.
 */
using LinqToDB.Mapping;
using System;
using System.Collections.Generic;
using LinqToDB.Metadata;


namespace MILENEX.Data
{
    public class Directory
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        [Column, Nullable]
        public string Name { get; set; }

        [Association(ThisKey = nameof(ID), OtherKey = nameof(File.DirectoryID))]
        public List<File> Files { get; set; }
        /// <summary>
        /// Not stored in the table; holds selection state on the in-memory object only.
        /// </summary>
        [NotColumn]
        public bool Selected { get; set; }
    }
}
