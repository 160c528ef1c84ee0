/*
 * Maps one NPA entry under a RuleConfigEntityType: its text, a documentation URL and an IsLinked
 * flag, with child entity rows that refer back to it.
 */
using LinqToDB.Mapping;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MILENEX.Data
{
    [Table(Name = "RuleConfigEntityTypeNPA")]
    public class RuleConfigEntityTypeNPA
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID { get; set; }

        [Column(Name = "RuleConfigEntityTypeID"), NotNull]
        public Guid RuleConfigEntityTypeID { get; set; }

        [Column(Name = "Text"), Nullable]
        public string Text { get; set; }

        [Column(Name = "DocumentoryUrl"), Nullable]
        public string DocumentoryUrl { get; set; }

        /// <summary>
        /// Required column; since a C# bool defaults to false, an entry created without setting it
        /// is written as not linked.
        /// </summary>
        [Column(Name = "IsLinked"), NotNull]
        public bool IsLinked { get; set; }

        [Association(ThisKey = "RuleConfigEntityTypeID", OtherKey = "ID")]
        public RuleConfigEntityType RuleConfigEntityType { get; set; }

        /// <summary>
        /// Every RuleConfigEntityTypeNPAEntities row whose RuleConfigEntityTypeNPAID equals this
        /// ID; the list is filled only when a query loads the association.
        /// </summary>
        [Association(ThisKey = "ID", OtherKey = "RuleConfigEntityTypeNPAID")]
        public List<RuleConfigEntityTypeNPAEntities> Entities { get; set; }
    }
}
