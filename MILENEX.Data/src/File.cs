/*
 * Maps a stored file with its names, base64 content, status, optional directory and four nullable
 * scores. Related standards and annotations are reached through associations that match their
 * FileID to this ID.
 */
using LinqToDB.Mapping;
using System;
using System.Collections.Generic;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    public class File
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        [Column(Name= "FileName"), NotNull]
        public string FileName { get; set; }

        [Column(Name = "OriginalFileName"), NotNull]
        public string OriginalFileName { get; set; }

        /// <summary>
        /// Бинарные данные в виде строки (base64)
        /// </summary>
        [Column(Name = "Data"), Nullable]
        public string Data { get; set; }

        [Column(Name = "Status"), Nullable]
        public string Status { get; set; }

        /// <summary>
        /// Null leaves the file outside any directory, and then the Directory association has
        /// nothing to load.
        /// </summary>
        [Column(Name = "DirectoryID"), Nullable]
        public Guid? DirectoryID { get; set; }

        [Association(ThisKey = nameof(DirectoryID), OtherKey = nameof(Directory.ID))]
        public Directory Directory { get; set; }

        /// <summary>
        /// The four scores are nullable, so a file that has not been scored keeps null instead of
        /// zero.
        /// </summary>
        [Column(Name = "ScoreAccuracyByValue"), Nullable]
        public int? ScoreAccuracyByValue { get; set; }

        [Column(Name = "ScoreRecallByValue"), Nullable]
        public int? ScoreRecallByValue { get; set; }

        [Column(Name = "ScoreAccuracyByCoord"), Nullable]
        public int? ScoreAccuracyByCoord { get; set; }

        [Column(Name = "ScoreRecallByCoord"), Nullable]
        public int? ScoreRecallByCoord { get; set; }

        /// <summary>
        /// One file can have many standards and many annotations, and each of those rows points
        /// here by FileID.
        /// </summary>
        [Association(ThisKey = nameof(ID), OtherKey = nameof(FileStandard.FileID))]
        public List<FileStandard> Standards { get; set; }

        [Association(ThisKey = nameof(ID), OtherKey = nameof(Annotation.FileID))]
        public List<Annotation> Annotations { get; set; }
    }
}
