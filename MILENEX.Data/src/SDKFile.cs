using System;

namespace MILENEX.Data
{
    using System;

    using LinqToDB.Mapping;

    /// <summary>
    /// Описание
    /// </summary>
    public class SDKFile
    {
        /// <summary>
        /// Первичный ключ
        /// </summary>
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID { get; set; } // uniqueidentifier (Primary key)

        /// <summary>
        /// Имя файла
        /// </summary>
        [Column(Name = "FileName"), NotNull]
        public string FileName { get; set; } // nvarchar(MAX)

        /// <summary>
        /// Оригинальное имя файла
        /// </summary>
        [Column(Name = "OriginalFileName"), NotNull]
        public string OriginalFileName { get; set; } // nvarchar(200)

        /// <summary>
        /// Дата загрузки
        /// </summary>
        [Column(Name = "UploadDate"), NotNull]
        public DateTime UploadDate { get; set; } // datetimeoffset(7)

        /// <summary>
        /// Версия
        /// </summary>
        [Column(Name = "Version"), NotNull]
        public string Version { get; set; } // nvarchar(200)
    }
}
