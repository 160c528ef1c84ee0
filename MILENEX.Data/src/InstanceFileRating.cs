/*
 * Holds the scores for one file within one rating of an instance. Each row ties an InstanceRating
 * to a file and records accuracy and recall, measured both by value and by coordinates. The four
 * score columns repeat those on File.
 */
using LinqToDB.Mapping;
using System;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    /// <summary>
    /// Для определения относительной оценки качества
    /// </summary>
    public class InstanceFileRating
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        [Column(Name = "InstanceRatingID"), NotNull]
        public Guid InstanceRatingID { get; set; }

        [Association(ThisKey = nameof(InstanceRatingID), OtherKey = nameof(InstanceRating.ID))]
        public InstanceRating InstanceRating { get; set; }

        /// <summary>
        /// Together with InstanceRatingID, this names which file in which rating the scores belong
        /// to.
        /// </summary>
        [Column(Name = "FileID"), NotNull]
        public Guid FileID { get; set; }

        [Association(ThisKey = nameof(FileID), OtherKey = nameof(File.ID))]
        public File File { get; set; }

        /// <summary>
        /// The scores are nullable, so an unmeasured metric stays null rather than zero.
        /// </summary>
        [Column(Name = "ScoreAccuracyByValue"), Nullable]
        public int? ScoreAccuracyByValue { get; set; }

        [Column(Name = "ScoreRecallByValue"), Nullable]
        public int? ScoreRecallByValue { get; set; }

        /// <summary>
        /// Процент правильно определенных координат
        /// </summary>
        [Column(Name = "ScoreAccuracyByCoord"), Nullable]
        public int? ScoreAccuracyByCoord { get; set; }

        /// <summary>
        /// Процент координат-ошибок, не найденных на проверке
        /// </summary>
        [Column(Name = "ScoreRecallByCoord"), Nullable]
        public int? ScoreRecallByCoord { get; set; }
    }
}
