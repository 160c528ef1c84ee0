using System;
using LinqToDB.Mapping;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    /// <summary>
    /// One character range for one result.
    /// </summary>
    public class InstanceResultArea
    {
        /// <summary>
        /// Key must be set before insert.
        /// </summary>
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// Номер символа, начиная с которого для текста найден фрагмент
        /// </summary>
        [Column(Name = "From"), Nullable]
        public int? From { get; set; }

        /// <summary>
        /// Номер символа, до которого для текста найден фрагмент
        /// </summary>
        [Column(Name = "To"), Nullable]
        public int? To { get; set; }

        /// <summary>
        /// Nullable; an area may be saved with no result.
        /// </summary>
        [Column(Name = "InstanceResultID"), Nullable]
        public Guid? InstanceResultID { get; set; }

        /// <summary>
        /// Navigation to the owning result.
        /// </summary>
        [Association(ThisKey = nameof(InstanceResultID), OtherKey = nameof(InstanceResult.ID))]
        public InstanceResult InstanceResult { get; set; }
    }
}
