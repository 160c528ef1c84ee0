/*
 * Maps a PostProcessing row: a named step linked to a Type by TypeID and, optionally, to a
 * RuleFile by RuleFileID.
 */
using LinqToDB.Mapping;
using System;

namespace MILENEX.Data
{
    [Table(Name = "PostProcessing")]
    public class PostProcessing
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column(Name = "Name", Length = 200), Nullable]
        public string Name { get; set; }

        [Column(Name = "TypeID"), Nullable]
        public Guid TypeID { get; set; }

        [Association(ThisKey = "TypeID", OtherKey = "ID")]
        public Type Type { get; set; }

        /// <summary>
        /// Nullable, so a step may have no rule file; when it is null the RuleFile association has
        /// nothing to join and stays null.
        /// </summary>
        [Column(Name = "RuleFileID"), Nullable]
        public Guid? RuleFileID { get; set; }

        [Association(ThisKey = "RuleFileID", OtherKey = "ID")]
        public RuleFile RuleFile { get; set; }
    }
}
