/*
 * Maps a reference value for a file, typed by kind and bounded by an optional character range, and
 * linked to its file through FileID.
 */
using System;
using LinqToDB.Mapping;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    public class FileStandard
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// Текстовое значение стандарта
        /// </summary>
        [Column(Name = "Value"), Nullable]
        public string Value { get; set; }

        /// <summary>
        /// Тип стандарта ('structure','style')
        /// </summary>
        [Column(Name = "Type"), Nullable]
        public string Type { get; set; }

        /// <summary>
        /// Номер символа справа
        /// </summary>
        [Column(Name = "From"), Nullable]
        public int? From { get; set; }

        /// <summary>
        /// Номер символа слева
        /// </summary>
        [Column(Name = "To"), Nullable]
        public int? To { get; set; }

        public bool? Extraction { get; set; }
                
        /// <summary>
        /// Nullable, so a standard may exist without a file; in that case the File association
        /// resolves to nothing.
        /// </summary>
        [Column(Name = "FileID"), Nullable]
        public Guid? FileID { get; set; }

        /// <summary>
        /// Many standards can point to one file, and File.Standards walks the same link from the
        /// other side.
        /// </summary>
        [Association(ThisKey =nameof(FileID), OtherKey = nameof(File.ID))]
        public File File { get; set; }
    }
}
