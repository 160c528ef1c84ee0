/*
 * Maps a Problem row with its name, code, description, visibility flag and priority. Two rating
 * counters and their reset date are stored with it, and Fullness turns the counters into a
 * percentage each time it is read.
 */
using LinqToDB.Mapping;
using System;
using System.ComponentModel.DataAnnotations;

namespace MILENEX.Data
{
    [Table(Name = "Problem")]
    public class Problem
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column(Name = "Name", Length = 200), NotNull]
        public string Name { get; set; }

        [Column(Name = "Code", Length = 200), Nullable]
        public string Code { get; set; }
        
        [Column(Name = "RaitingYes"), NotNull]
        public int RaitingYes { get; set; }

        [Column(Name = "RaitingResetDate"), NotNull]
        public DateTimeOffset RaitingResetDate { get; set; }

        /// <summary>
        /// The share of RaitingYes in RaitingYes + RaitingManual, as a whole percent truncated by
        /// integer division. For example, 3 and 1 give 300 / 4 = 75, and 2 and 1 give 200 / 3 = 66.
        /// </summary>
        public int Fullness
        {
            get
            {
                // With no ratings at all the result is 100, and this check also keeps the division
                // below from dividing by zero.
                if (RaitingManual == 0 && RaitingYes == 0) return 100;
                return RaitingYes * 100 / (RaitingYes + RaitingManual);

            }
        }

        [Column(Name = "RaitingManual"), NotNull]
        public int RaitingManual { get; set; }

        [Column(Name = "Description", Length = 200), Nullable]
        public string Description { get; set; }

        /// <summary>
        /// The Display attributes give the labels shown in the UI for this field and for Priority.
        /// </summary>
        [Display(Name = "Скрыть из списка")]
        [Column(Name = "IsHidden", Length = 200), NotNull]
        public bool IsHidden { get; set; }

        [Display(Name = "Приоритет проблемы")]
        [Column(Name = "Priority", Length = 200), Nullable]
        public int? Priority { get; set; }
    }
}
