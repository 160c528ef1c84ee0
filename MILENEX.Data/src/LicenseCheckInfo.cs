/*
 * Stores when the license was last checked and whether one was found; the date is a DateTime, so
 * no offset is kept.
 */
using System;
using LinqToDB.Mapping;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    public class LicenseCheckInfo
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// Дата, когда последний раз была проверка
        /// </summary>
        [Column, NotNull]
        public DateTime LastCheckDate { get; set; }

        [Column, NotNull]
        public bool HasLicense { get; set; }
    }
}
