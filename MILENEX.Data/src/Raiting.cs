/*
 * Maps one rating entry: the expert and the expert's full name, aspect, path, comment, URL, an
 * integer value and the creation time. It is tied to an Annotation by AnnotationID and,
 * optionally, to a source by SourceID.
 */
using LinqToDB.Mapping;
using System;
using System.Collections.Generic;

namespace MILENEX.Data
{
    [Table(Name = "Raiting")]
    public class Raiting
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column(Name = "Expert", Length = 400), NotNull]
        public string Expert { get; set; }

        [Column(Name = "Aspect", Length = 400), NotNull]
        public string Aspect { get; set; }

        [Column(Name = "Path", Length = 400), NotNull]
        public string Path { get; set; }

        [Column(Name = "SourceID"), Nullable]
        public Guid? SourceID { get; set; }

        [Column(Name = "Comment"), NotNull]
        public string Comment { get; set; }

        [Column(Name = "Url", Length = 500), NotNull]
        public string Url { get; set; }

        [Column(Name = "ExpertFullName", Length = 500), NotNull]
        public string ExpertFullName { get; set; }

        [Column(Name = "Value"), NotNull]
        public int Value { get; set; }


        [Column(Name = "AnnotationID"), NotNull]
        public Guid AnnotationID { get; set; }

        [Association(ThisKey = "AnnotationID", OtherKey = "ID")]
        public Annotation Annotation { get; set; }

        /// <summary>
        /// Holds other Raiting entries as a list; unlike every other member here, it has no Column
        /// or Association attribute, so no key in this class ties it to rows.
        /// </summary>
        public List<Raiting> Other { get; set; }

        [Column(Name = "Create"), NotNull]
        public DateTimeOffset Create { get; set; }
    }
}
