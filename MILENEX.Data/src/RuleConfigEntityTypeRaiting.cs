/*
 * Maps a rating row for a rule-config entity type and derives a text Status from its accept and
 * reject counts. Status reads its percentage and limit through RuleConfigEntityType.RuleConfig, so
 * that chain must be loaded unless WorkMode is "Выкл".
 */
using System;
using Newtonsoft.Json;

namespace MILENEX.Data
{
    using System;

    using LinqToDB.Mapping;

    /// <summary>
    /// Рейтинг вида объекта
    /// </summary>
    [Table(Name = "RuleConfigEntityTypeRaiting")]
    public class RuleConfigEntityTypeRaiting
    {
        /// <summary>
        /// Первичный ключ
        /// </summary>
        [PrimaryKey, NotNull, Column("ID")]
        public System.Guid ID { get; set; } // uniqueidentifier (Primary key)

        /// <summary>
        /// Количество подтверждения
        /// </summary>
        [Column(Name = "RaitingAccept"), NotNull]
        public int RaitingAccept { get; set; } // int

        /// <summary>
        /// Количество отрицания
        /// </summary>
        [Column(Name = "RaitingNotAccept"), NotNull]
        public int RaitingNotAccept { get; set; } // int

        /// <summary>
        /// Режим работы
        /// </summary>
        [Column(Name = "WorkMode"), NotNull]
        public string WorkMode { get; set; } // nvarchar(200)

        /// <summary>
        /// This entity shares its key with the entity type, because ID is joined to
        /// RuleConfigEntityType.ID.
        /// </summary>
        [Association(ThisKey="ID", OtherKey="ID")]
        public RuleConfigEntityType RuleConfigEntityType { get; set; }

        [JsonIgnore]
        public string Status
        {
            get
            {
                // The "Выкл" mode returns at once, before any config is read.
                if (this.WorkMode == "Выкл")
                    return "Выкл";

                // At 100 percent the threshold is unbounded.
                if (this.RuleConfigEntityType.RuleConfig.RaitingPercentNegative == 100)
                    return "OK";

                // Allowed rejections grow with accepts, and the 100 check above keeps the divisor
                // non-zero. For example, 20 accepts at 20 percent with limit 5 gives 20*20/80 + 5
                // = 10, and integer division drops any remainder.
                int max = (this.RaitingAccept * this.RuleConfigEntityType.RuleConfig.RaitingPercentNegative) / (100 - this.RuleConfigEntityType.RuleConfig.RaitingPercentNegative) + this.RuleConfigEntityType.RuleConfig.RaitingLimit;

                // Fewer rejections than max give "OK". Otherwise a WorkMode of "Вкл" gives "Много
                // негатива" and any other value gives "Остановлен".
                if (this.RaitingNotAccept < max)
                    return "OK";
                else if (this.WorkMode == "Вкл")
                    return "Много негатива";
                else
                    return "Остановлен";
            }
        }
    }
}
