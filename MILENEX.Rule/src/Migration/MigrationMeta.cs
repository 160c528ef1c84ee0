/*
 * Describes one configuration change as a record. It holds the kind of change, the column and
 * source it targets, and the column's DbType and default value. For renames it also holds the
 * previous column name.
 */
using System;
using System.Data;
using System.Runtime.Serialization;

namespace MILENEX.Rule.Migration
{
    /// <summary>
    /// The EnumMember values give each kind a fixed string name when it is serialized with a data
    /// contract serializer.
    /// </summary>
    public enum MigrationMetaType
    {
        [EnumMember(Value = "Add")]
        Add = 1,
        [EnumMember(Value = "Delete")]
        Delete = 2,
        [EnumMember(Value = "ChangeType")]
        ChangeType = 3,
        [EnumMember(Value = "Rename")]
        Rename = 4,
        [EnumMember(Value = "AddSource")]
        AddSource = 5,
    }

    public class MigrationMeta
    {
        public Guid ID { get; set; }

        public MigrationMetaType Type { get; set; }

        public string RuleFullName { get; set; }

        public string SourceName { get; set; }

        public Int64 Version { get; set; }

        /// <summary>
        /// Имя колонки бд.
        /// </summary>
        public string ColumnName { get; set; }

        public DbType DbType { get; set; }

        public string DefaultValue { get; set; }

        /// <summary>
        /// Старое имя колонки бд.
        /// </summary>
        public string OldColumnName { get; set; }

        /// <summary>
        /// Assigns nothing, so ID, SourceName and every other property keep their default values;
        /// the other two constructors assign a new ID.
        /// </summary>
        public MigrationMeta()
        {
        }

        /// <summary>
        /// Gives the record a fresh random ID but leaves SourceName unset. Neither constructor sets
        /// Version or RuleFullName.
        /// </summary>
        public MigrationMeta(string columnName, MigrationMetaType type, DbType dbType = DbType.AnsiString, string defaultValue = null, string oldColumnName = null)
        {
            this.ID = Guid.NewGuid();
            this.ColumnName = columnName;
            this.Type = type;
            this.DbType = dbType;
            this.DefaultValue = defaultValue;
            this.OldColumnName = oldColumnName;
        }

        public MigrationMeta(string sourceName, string columnName, MigrationMetaType type, DbType dbType = DbType.AnsiString, string defaultValue = null, string oldColumnName = null)
        {
            this.ID = Guid.NewGuid();
            this.ColumnName = columnName;
            this.Type = type;
            this.DbType = dbType;
            this.DefaultValue = defaultValue;
            this.OldColumnName = oldColumnName;
            this.SourceName = sourceName;
        }
    }
}
