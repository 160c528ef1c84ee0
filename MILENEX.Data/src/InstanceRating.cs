/*
 * Records a single rating of an instance, keyed to it by InstanceID and stamped with its creation
 * time; the scores for each file live in InstanceFileRating rows that point here.
 */
using LinqToDB.Mapping;
using System;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    /// <summary>
    /// Для определения относительной оценки качества
    /// </summary>
    public class InstanceRating
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        [Column(Name = "InstanceID"), NotNull]
        public Guid InstanceID { get; set; }

        [Association(ThisKey = nameof(InstanceID), OtherKey = nameof(Instance.ID))]
        public Instance Instance { get; set; }

        /// <summary>
        /// Дата создания оценки
        /// </summary>
        [Column(Name = "Create"), NotNull]
        public DateTimeOffset Create { get; set; }
    }
   
}
