/*
 * Maps a Rule: a named definition with a rule Type and a config Type, an optional RuleFile, a
 * status, version strings and a migration version. It also lists the RuleEntityType rows that
 * point back to it by RuleID.
 */
using LinqToDB.Mapping;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MILENEX.Data
{
    [Table(Name = "Rule")]
    public class Rule
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column(Name = "Name", Length = 200), NotNull]
        public string Name { get; set; }

        [Column(Name = "RuleTypeID"), NotNull]
        public Guid RuleTypeID { get; set; }

        [Association(ThisKey = "RuleTypeID", OtherKey = "ID")]
        public Type RuleType { get; set; }

        [Column(Name = "ConfigTypeID"), NotNull]
        public Guid ConfigTypeID { get; set; }

        [Association(ThisKey = "ConfigTypeID", OtherKey = "ID")]
        public Type ConfigType { get; set; }

        [Column(Name = "RuleFileID"), Nullable]
        public Guid? RuleFileID { get; set; }

        [Association(ThisKey = "RuleFileID", OtherKey = "ID")]
        public RuleFile RuleFile { get; set; }
        
        /// <summary>
        /// One-to-many: each RuleEntityType whose RuleID equals this ID. LinqToDB fills the list
        /// only when a query asks for it, for example with LoadWith.
        /// </summary>
        [Association(ThisKey = "ID", OtherKey = "RuleID")]
        public List<RuleEntityType> EntityTypes { get; set; }

        /// <summary>
        /// Json.NET writes the status as the enum name rather than its number.
        /// </summary>
        [Column(Name = "Status"), Nullable, JsonConverter(typeof(StringEnumConverter))]
        public RuleStatus? Status { get; set; }

        [Column(Name = "Version"), Nullable]
        public string Version { get; set; }

        [Column(Name = "SDKVersion"), Nullable]
        public string SDKVersion { get; set; }

        [Column(Name = "MigrationVersion"), Nullable]
        public long MigrationVersion { get; set; }

        /// <summary>
        /// Not stored, so it reads false after every load until code sets it.
        /// </summary>
        [NotColumn]
        public bool IsSDKCompability { get; set; }
    }
}
