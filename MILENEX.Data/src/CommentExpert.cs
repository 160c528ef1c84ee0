/*
 * Maps one expert's comment on an annotation; every column is non-null, so each row names its
 * author, text, creation time and the annotation it belongs to.
 */
using System;
using LinqToDB.Mapping;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    [Table("CommentExpert")]
    public class CommentExpert
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        [Column(Name = "Expert", Length = 400), NotNull]
        public string Expert { get; set; }

        [Column(Name = "Comment"), NotNull]
        public string Comment { get; set; }

        [Column(Name = "AnnotationID"), NotNull]
        public Guid AnnotationID { get; set; }

        /// <summary>
        /// Loads the annotation whose ID matches AnnotationID.
        /// </summary>
        [Association(ThisKey = nameof(AnnotationID), OtherKey = nameof(Data.Annotation.ID))]
        public Annotation Annotation { get; set; }

        [Column(Name = "Create"), NotNull]
        public DateTimeOffset Create { get; set; }
    }
}
