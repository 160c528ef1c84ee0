/*
 * Maps a link row joining one instance to one file; both keys are required, so these rows form a
 * many-to-many connection between runs and files.
 */
using LinqToDB.Mapping;
using System;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    public class InstanceFile
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        [Column(Name = "InstanceID"), NotNull]
        public Guid InstanceID { get; set; }

        [Association(ThisKey = nameof(InstanceID), OtherKey = nameof(Instance.ID))]
        public Instance Instance { get; set; }

        [Column(Name = "FileID"), NotNull]
        public Guid FileID { get; set; }

        [Association(ThisKey = nameof(FileID), OtherKey = nameof(File.ID))]
        public File File { get; set; }
    }
}
