/*
 * Maps one entity attached to an NPA entry, linked to its parent RuleConfigEntityTypeNPA by
 * RuleConfigEntityTypeNPAID. Apart from the key, the parent ID, DocId and the IsLaw flag, every
 * column is a nullable string. These strings cover the URL, type and kind fields, number, case
 * number and name, and a series of fields running from clause, part, section and chapter down to
 * item, indention, preamble, notice and page. The association leads back to the parent row and,
 * through it, to the RuleConfigEntityType.
 */
using LinqToDB.Mapping;
using System;

namespace MILENEX.Data
{
    [Table(Name = "RuleConfigEntityTypeNPAEntities")]
    public class RuleConfigEntityTypeNPAEntities
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID { get; set; }

        /// <summary>
        /// Required foreign key; it must hold the ID of an existing NPA entry for the association
        /// below to find its parent.
        /// </summary>
        [Column(Name = "RuleConfigEntityTypeNPAID"), NotNull]
        public Guid RuleConfigEntityTypeNPAID { get; set; }

        [Column(Name = "Url"), Nullable]
        public string Url { get; set; }

        [Column(Name = "Typ"), Nullable]
        public string Typ { get; set; }

        [Column(Name = "DocId"), Nullable]
        public int DocId { get; set; }

        [Column(Name = "Kind"), Nullable]
        public string Kind { get; set; }

        [Column(Name = "TypeName"), Nullable]
        public string TypeName { get; set; }

        /// <summary>
        /// Required column; a C# bool defaults to false, so a row created without setting it is
        /// stored with false.
        /// </summary>
        [Column(Name = "IsLaw"), NotNull]
        public bool IsLaw { get; set; }

        [Column(Name = "Number"), Nullable]
        public string Number { get; set; }

        [Column(Name = "CaseNumber"), Nullable]
        public string CaseNumber { get; set; }

        [Column(Name = "Name"), Nullable]
        public string Name { get; set; }

        [Column(Name = "TypeReferent"), Nullable]
        public string TypeReferent { get; set; }

        /// <summary>
        /// From Clause through Addagree, each field is free text, so any numbers or letters in it
        /// are stored exactly as given, without parsing or validation.
        /// </summary>
        [Column(Name = "Clause"), Nullable]
        public string Clause { get; set; }

        [Column(Name = "Part"), Nullable]
        public string Part { get; set; }

        [Column(Name = "DocPart"), Nullable]
        public string DocPart { get; set; }

        [Column(Name = "Section"), Nullable]
        public string Section { get; set; }

        [Column(Name = "SubSection"), Nullable]
        public string SubSection { get; set; }

        [Column(Name = "Appendix"), Nullable]
        public string Appendix { get; set; }

        [Column(Name = "Chapter"), Nullable]
        public string Chapter { get; set; }

        [Column(Name = "Paragraph"), Nullable]
        public string Paragraph { get; set; }

        [Column(Name = "SubParagraph"), Nullable]
        public string SubParagraph { get; set; }

        [Column(Name = "Item"), Nullable]
        public string Item { get; set; }

        [Column(Name = "LocalTyp"), Nullable]
        public string LocalTyp { get; set; }

        [Column(Name = "SubItem"), Nullable]
        public string SubItem { get; set; }

        [Column(Name = "Indention"), Nullable]
        public string Indention { get; set; }

        [Column(Name = "SubIndention"), Nullable]
        public string SubIndention { get; set; }

        [Column(Name = "Preamble"), Nullable]
        public string Preamble { get; set; }

        [Column(Name = "Notice"), Nullable]
        public string Notice { get; set; }

        [Column(Name = "Page"), Nullable]
        public string Page { get; set; }

        [Column(Name = "Subprogram"), Nullable]
        public string Subprogram { get; set; }

        [Column(Name = "Addagree"), Nullable]
        public string Addagree { get; set; }

        /// <summary>
        /// Navigates back to the parent NPA entry; the parent's Entities list is the other side of
        /// the same key pair.
        /// </summary>
        [Association(ThisKey = "RuleConfigEntityTypeNPAID", OtherKey = "ID")]
        public RuleConfigEntityTypeNPA RuleConfigEntityTypeNPA { get; set; }
    }
}
