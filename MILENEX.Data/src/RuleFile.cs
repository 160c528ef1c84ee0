using System;

namespace MILENEX.Data
{
    using System;

    using LinqToDB.Mapping;

    /// <summary>
    /// Описание
    /// </summary>
    [Table(Name= "RuleFile")]
    public class RuleFile
    {
        /// <summary>
        /// Первичный ключ
        /// </summary>
        [PrimaryKey, NotNull, Column("ID")]
        public System.Guid ID { get; set; } // uniqueidentifier (Primary key)

        /// <summary>
        /// Имя файла
        /// </summary>
        [Column(Name = "FileName"), NotNull]
        public string FileName { get; set; } // nvarchar(MAX)

        /// <summary>
        /// Дата создания
        /// </summary>
        [Column(Name = "Create"), NotNull]
        public DateTimeOffset Create { get; set; } // datetimeoffset(7)
    }
}
