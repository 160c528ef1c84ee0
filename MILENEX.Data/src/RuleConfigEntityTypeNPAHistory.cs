using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MILENEX.Data
{
    using System;

    using LinqToDB.Mapping;

    /// <summary>
    /// Описание
    /// </summary>
    [Table(Name = "RuleConfigEntityTypeNPAHistory")]
    public class RuleConfigEntityTypeNPAHistory
    {
        /// <summary>
        /// Первичный ключ
        /// </summary>
        [PrimaryKey, NotNull, Column("ID")]
        public System.Guid ID { get; set; } // uniqueidentifier (Primary key)

        /// <summary>
        /// NPA, в которой производятся изменения
        /// </summary>
        [Column(Name = "RuleConfigEntityTypeNPAID"), NotNull]
        public System.Guid RuleConfigEntityTypeNPAID { get; set; } // uniqueidentifier

        /// <summary>
        /// Текст NPA
        /// </summary>
        [Column(Name = "Text"), Nullable]
        public string Text { get; set; } // nvarchar(MAX)

        /// <summary>
        /// Дата создания
        /// </summary>
        [Column(Name = "CreateDate"), NotNull]
        public DateTimeOffset CreateDate { get; set; } // datetimeoffset(7)


        /// <summary>
        /// RuleConfigEntityTypeNPA_RuleConfigEntityTypeNPAHistory
        /// </summary>
        [Association(ThisKey="RuleConfigEntityTypeNPAID", OtherKey="ID")]
        public RuleConfigEntityTypeNPA RuleConfigEntityTypeNPA { get; set; }

   }
}
