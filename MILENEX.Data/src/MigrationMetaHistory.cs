/*
 * Records one migration step for a rule's column: the kind of change, the target column, its
 * database type and default value, and a version number.
 */
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Data;

namespace MILENEX.Data
{
    /// <summary>
    /// Хранит состояние миграций тегов
    /// </summary>
    public class MigrationMetaHistory
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// Определяет, есть ли еще миграции
        /// </summary>
        [Column]
        [JsonConverter(typeof(StringEnumConverter))]
        public MetaType Type { get; set; }

        /// <summary>
        /// Like Type and DbType, this is serialized to JSON as the enum member name rather than its
        /// number.
        /// </summary>
        [Column]
        [JsonConverter(typeof(StringEnumConverter))]
        public ActionType ActionType { get; set; }

        /// <summary>
        /// RuleFullName + ColumnName - уникальный
        /// </summary>
        [Column, NotNull]
        public string RuleFullName { get; set; }

        [Column]
        public string SourceName { get; set; }

        [Column, NotNull]
        public long Version { get; set; }

        [Column, NotNull]
        public string ColumnName { get; set; }

        /// <summary>
        /// Uses System.Data.DbType to name the column's database type.
        /// </summary>
        [Column]
        [JsonConverter(typeof(StringEnumConverter))]
        public DbType DbType { get; set; }

        [Column]
        public string DefaultValue { get; set; }

        [Column]
        public string OldColumnName { get; set; }
    }
}
