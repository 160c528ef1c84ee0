/*
 * Maps one result found during an instance's run: a value with its type and score, optionally tied
 * to the instance and the file it came from. The places where the value occurs are stored as
 * InstanceResultArea rows keyed by this ID.
 */
using LinqToDB.Mapping;
using System;
using System.Collections.Generic;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    public class InstanceResult
    {
        /// <summary>
        /// Полученные результаты обработки, признак fragment=false соответствует полному результату, fragment=true это останов
        /// </summary>
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// Значение найденного фрагмента
        /// </summary>
        [Column(Name = "Value"), Nullable]
        public string Value { get; set; }

        [Column(Name = "Type"), Nullable]
        public string Type { get; set; }

        [Column(Name = "Score"), Nullable]
        public int? Score { get; set; }

        /// <summary>
        /// InstanceID and FileID are both nullable, so a result can exist without either link.
        /// </summary>
        [Column(Name = "InstanceID"), Nullable]
        public Guid? InstanceID { get; set; }

        [Association(ThisKey = nameof(InstanceID), OtherKey = nameof(Instance.ID))]
        public Instance Instance { get; set; }

        [Column(Name = "FileID"), Nullable]
        public Guid? FileID { get; set; }

        [Association(ThisKey = nameof(FileID), OtherKey = nameof(File.ID))]
        public File File { get; set; }

        [Association(ThisKey = nameof(ID), OtherKey = nameof(InstanceResultArea.InstanceResultID))]
        public List<InstanceResultArea> Areas { get; set; }
    }
}
