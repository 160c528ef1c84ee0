/*
 * Maps one entity-type setting inside a RuleConfig. It links the config, through RuleConfigID, to
 * a RuleEntityType by RuleEntityTypeID, and can point to a Problem. It holds NPA data both as a
 * text column and as child RuleConfigEntityTypeNPA rows.
 */
using LinqToDB.Mapping;
using System;
using System.Collections.Generic;

namespace MILENEX.Data
{
    public class RuleConfigEntityType
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column(Name = "Name"), Nullable]
        public string Name { get; set; }

        [Column(Name = "RuleConfigID"), NotNull]
        public Guid RuleConfigID { get; set; }

        [Association(ThisKey = "RuleConfigID", OtherKey = "ID")]
        public RuleConfig RuleConfig { get; set; }

        /// <summary>
        /// Joined on ID against ID, so the rating row is the one that has the same ID as this row.
        /// </summary>
        [Association(ThisKey = "ID", OtherKey = "ID")]
        public RuleConfigEntityTypeRaiting Raiting { get; set; }
        
        /// <summary>
        /// Nullable, so a setting may have no Problem attached; the Problem association is then
        /// null.
        /// </summary>
        [Column(Name = "ProblemID"), Nullable]
        public Guid? ProblemID { get; set; }

        [Association(ThisKey = "ProblemID", OtherKey = "ID")]
        public Problem Problem { get; set; }

        [Column(Name = "RuleEntityTypeID"), NotNull]
        public Guid RuleEntityTypeID { get; set; }

        [Association(ThisKey = "RuleEntityTypeID", OtherKey = "ID")]
        public RuleEntityType RuleEntityType { get; set; }

        /// <summary>
        /// Child NPA rows whose RuleConfigEntityTypeID equals this ID, loaded only on request.
        /// </summary>
        [Association(ThisKey = "ID", OtherKey = "RuleConfigEntityTypeID")]
        public List<RuleConfigEntityTypeNPA> NPAs { get; set; }

        [Column(Name = "NPA"), Nullable]
        public string NPA { get; set; }
    }
}
