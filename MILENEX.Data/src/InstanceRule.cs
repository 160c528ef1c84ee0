using System;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MILENEX.Data
{
    /// <summary>
    /// Информация о выполнении правил
    /// </summary>
    [Table("InstanceRule")]
    public class InstanceRule
    {
        /// <summary>
        /// Key must be set before insert.
        /// </summary>
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// Required; the process the rule ran in.
        /// </summary>
        [Column(Name = "ProcessID"), NotNull]
        public Guid ProcessID { get; set; }

        /// <summary>
        /// Navigation; ProcessName is copied here so most reads skip this join.
        /// </summary>
        [Association(ThisKey = nameof(ProcessID), OtherKey = nameof(Data.Process.ID))]
        public Process Process { get; set; }

        /// <summary>
        /// Для избежания "тяжелых" джойнов
        /// </summary>
        [Column(Name = "ProcessName"), Nullable]
        public string ProcessName { get; set; }

        /// <summary>
        /// Stored as text; RuleConfigId holds the id.
        /// </summary>
        [Column(Name = "RuleTypeName"), Nullable]
        public string RuleTypeName { get; set; }

        /// <summary>
        /// Типы таргетов
        /// </summary>
        [Column(Name = "EntityTypeNames"), Nullable]
        public string EntityTypeNames { get; set; }

        /// <summary>
        /// Nullable column but non-nullable Guid, so a missing value reads back as Guid.Empty.
        /// </summary>
        [Column("RuleConfigId"), Nullable]
        public Guid RuleConfigId { get; set; }

        /// <summary>
        /// Дата и время начала выполнения правила
        /// </summary>
        [Column(Name = "Start"), Nullable]
        public DateTimeOffset? Start { get; set; }

        /// <summary>
        /// Результат выполнения правила
        /// </summary>
        [Column(Name = "Status"), Nullable, JsonConverter(typeof(StringEnumConverter))]
        public RuleLogStatus? Status { get; set; }

        /// <summary>
        /// Оценка выполнения правила
        /// </summary>
        [Column(Name = "Rating"), Nullable]
        public double Rating { get; set; }

        /// <summary>
        /// Продолжительность выполнения в формате .NET ("c") 
        /// </summary>
        [Column(Name = "Duration"), Nullable]
        public string Duration { get; set; }

        /// <summary>
        /// Сообщение, соответствующее результату выполнения правила
        /// </summary>
        [Column(Name = "Message"), Nullable]
        public string Message { get; set; }

        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        [Column(Name = "Error"), Nullable]
        public string Error { get; set; }

        /// <summary>
        /// Трассировка стека в случае ошибки
        /// </summary>
        [Column(Name = "Trace"), Nullable]
        public string Trace { get; set; }
    }
}
