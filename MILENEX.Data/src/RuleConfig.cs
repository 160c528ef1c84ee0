/*
 * Maps one configuration of a Rule, tied to the Rule by RuleID and optionally to a Process, an
 * Object and a UserConfig. It keeps configuration both as raw bytes in Data and as text in Config.
 * It also holds rating thresholds with their reset date, documentation text, filters and a status.
 * The entity-type settings that refer back to it by RuleConfigID come with it as a list.
 */
using LinqToDB.Mapping;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace MILENEX.Data
{
    [Table(Name = "RuleConfig")]
    public class RuleConfig
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column(Name = "RuleID"), NotNull]
        public Guid RuleID { get; set; }

        [Column(Name = "ProcessID"), NotNull]
        public Guid? ProcessID { get; set; }

        [Column(Name = "Data"), Nullable]
        public byte[] Data { get; set; }

        [Column(Name = "Config"), Nullable]
        public string Config { get; set; }

        [Column(Name = "LastMigrationVersion"), Nullable]
        public long LastMigrationVersion { get; set; }

        [Column(Name = "RaitingLimit"), NotNull]
        public int RaitingLimit { get; set; }

        [Column(Name = "RaitingPercentNegative"), NotNull]
        public int RaitingPercentNegative { get; set; }

        [Column(Name = "RaitingResetDate"), NotNull]
        public DateTimeOffset RaitingResetDate { get; set; }

        [Column(Name = "Documentory"), Nullable]
        public string Documentory { get; set; }

        /// <summary>
        /// Nullable, so a config need not belong to an Object; the Object association is then null.
        /// </summary>
        [Column(Name = "ObjectID"), Nullable]
        public Guid? ObjectID { get; set; }

        [Association(ThisKey = "ObjectID", OtherKey = "ID")]
        public Object Object { get; set; }

        [Association(ThisKey = "RuleID", OtherKey = "ID")]
        public Rule Rule { get; set; }

        /// <summary>
        /// Child rows whose RuleConfigID equals this ID, so each RuleConfigEntityType belongs to
        /// exactly one RuleConfig through its own required RuleConfigID column. The list is filled
        /// only when a query loads it.
        /// </summary>
        [Association(ThisKey = "ID", OtherKey = "RuleConfigID")]
        public List<RuleConfigEntityType> EntityTypes { get; set; }

        [Association(ThisKey = "ProcessID", OtherKey = "ID")]
        public Process Process { get; set; }

        /// <summary>
        /// Json.NET writes the status as its enum name; null means no status is set.
        /// </summary>
        [Column(Name = "Status"), Nullable, JsonConverter(typeof(StringEnumConverter))]
        public RuleConfigStatus? Status { get; set; }

        [Column("UserConfigID")]
        public Guid? UserConfigID { get; set; }

        /// <summary>
        /// Joined through the nullable UserConfigID, so a config with no user configuration gets
        /// null here.
        /// </summary>
        [Association(ThisKey = "UserConfigID", OtherKey = "ID")]
        public UserConfig UserConfig { get; set; }

        /// <summary>
        /// Kept as plain nullable text.
        /// </summary>
        [Column(Name = "Filters")]
        [Nullable]
        public string Filters { get; set; }
    }
}
