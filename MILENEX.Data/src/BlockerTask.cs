/*
 * Stores one task row tied to a blocking item, with its current state and any error text recorded
 * for it.
 */
using LinqToDB.Mapping;
using System;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    public class BlockerTask
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// Код Блокера
        /// </summary>
        [Column]
        public Guid BlockingItemID { get; set; }

        [Column]
        public BlockerTaskState State { get; set; }

        [Column]
        public String Error { get; set; }
    }
}
