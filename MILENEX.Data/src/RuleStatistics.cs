using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Xml.Serialization;

namespace MILENEX.Data
{
    using System;

    using LinqToDB.Mapping;

    /// <summary>
    /// Статистика проверки нарушений
    /// </summary>
    [Table(Name = "RuleStatistics")]
    public class RuleStatistics
    {
        /// <summary>
        /// Первичный ключ
        /// </summary>
        [PrimaryKey, NotNull, Column("ID")]
        public System.Guid ID { get; set; } // uniqueidentifier (Primary key)

        /// <summary>
        /// Процесс
        /// </summary>
        [Column(Name = "ProcessID"), NotNull]
        public System.Guid ProcessID { get; set; } // uniqueidentifier


        /// <summary>
        /// Process_RuleStatistic
        /// </summary>
        [Association(ThisKey="ProcessID", OtherKey="ID")]
        public Process Process { get; set; }

        /// <summary>
        /// Процесс
        /// </summary>
        [Column(Name = "ProcessName"), Nullable]
        public string ProcessName { get; set; } // nvarchar(200)

        /// <summary>
        /// Тип нарушения
        /// </summary>
        [Column(Name = "RuleType"), Nullable]
        public string RuleType { get; set; } // nvarchar(200)

        /// <summary>
        /// Контролируемый объект
        /// </summary>
        [Column(Name = "EntityType"), Nullable]
        public string EntityType { get; set; } // nvarchar(200)

        /// <summary>
        /// Конфигурация
        /// </summary>
        [Column(Name = "RuleConfigId"), Nullable]
        public Guid RuleConfigId { get; set; } // uniqueidentifier

        /// <summary>
        /// Статус (Принят/Отклонен)
        /// </summary>
        [Column(Name = "Status"), Nullable]
        [JsonConverter(typeof(StringEnumConverter))]
        public RuleStatisticsStatus? Status { get; set; } // nvarchar(200)

        /// <summary>
        /// Начальный номер символа в тексте
        /// </summary>
        [Column(Name = "BeginChar"), Nullable]
        public int? BeginChar { get; set; } // int

        /// <summary>
        /// Конечный номер символа в тексте
        /// </summary>
        [Column(Name = "EndChar"), Nullable]
        public int? EndChar { get; set; } // int

        /// <summary>
        /// Значение соответствия условию фильтрации
        /// </summary>
        [Column(Name = "Text"), Nullable]
        public string Text { get; set; } // nvarchar(MAX)

        /// <summary>
        /// Имя файла
        /// </summary>
        [Column(Name = "FileName"), NotNull]
        public string FileName { get; set; } // nvarchar(MAX)

        /// <summary>
        /// Дата создания
        /// </summary>
        [Column(Name = "DateTimeCreated"), NotNull]
        public DateTimeOffset DateTimeCreated { get; set; } // datetimeoffset(7)

        /// <summary>
        /// Рейтинг
        /// </summary>
        [Column(Name = "Rating"), Nullable]
        public double Rating { get; set; } // float(53)
    }
}
