/*
 * Maps one processing run of a process, with its status, timestamps, report text and optional
 * result file. Input files are linked through InstanceFile rows and outputs through InstanceResult
 * rows, both keyed by InstanceID. The run itself points to its process and to an optional user
 * config.
 */
using LinqToDB.Mapping;
using System;
using System.Collections.Generic;
using LinqToDB.Metadata;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MILENEX.Data
{
    public class Instance
    {
        [PrimaryKey, NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// Текущий статус обработки
        /// </summary>
        [Column(Name = "Status"), NotNull]
        [JsonConverter(typeof(StringEnumConverter))]
        public InstanceStatus Status { get; set; }
        /// <summary>
        /// Результат-полный отчет по файлу
        /// </summary>
        [Column(Name = "Result", Length = int.MaxValue), Nullable]
        public string Result { get; set; }

        /// <summary>
        /// Ссылка на файл, сгенерированный во время обработки (как результат обработки)
        /// </summary>
        [Column(Name = "ResultFileID"), Nullable]
        public Guid? ResultFileID { get; set; }

        /// <summary>
        /// Resolves the generated file from ResultFileID and stays empty while ResultFileID is
        /// null.
        /// </summary>
        [Association(ThisKey = nameof(ResultFileID), OtherKey = nameof(File.ID))]
        public File ResultFile { get; set; }

        /// <summary>
        /// Исходный результат обработки
        /// </summary>
        [Column(Name = "ResultOriginal", Length = int.MaxValue), Nullable]
        public string ResultOriginal { get; set; }

        [Column(Name = "Score"), Nullable]
        public int? Score { get; set; }

        [Column(Name = "IsFragment"), Nullable]
        public bool? IsFragment { get; set; }

        [Column(Name = "IsSofa"), Nullable]
        public bool? IsSofa { get; set; }
        
        public string Settings { get; set; }


        /// <summary>
        /// Non-null, so every run belongs to exactly one process.
        /// </summary>
        [Column(Name = "ProcessID"), NotNull]
        public Guid ProcessID { get; set; }

        [Association(ThisKey = nameof(ProcessID), OtherKey = nameof(Data.Process.ID))]
        public Process Process { get; set; }

        /// <summary>
        /// Create is required, while Start and Finish are nullable so that a run can be stored
        /// before it has begun or finished.
        /// </summary>
        [Column(Name = "Create"), NotNull]
        public DateTimeOffset Create { get; set; }

        [Column(Name = "Start"), Nullable]
        public DateTimeOffset? Start { get; set; }

        [Column(Name = "Finish"), Nullable]
        public DateTimeOffset? Finish { get; set; }
        
        /// <summary>
        /// Input files come through the InstanceFile link table, which lets one file belong to many
        /// runs and one run hold many files.
        /// </summary>
        [Association(ThisKey = nameof(ID), OtherKey = nameof(InstanceFile.InstanceID))]
        public List<InstanceFile> Files { get; set; }

        /// <summary>
        /// Lists every InstanceResult row whose InstanceID equals this run's ID.
        /// </summary>
        [Association(ThisKey = nameof(ID), OtherKey = nameof(InstanceResult.InstanceID))]
        public List<InstanceResult> Results { get; set; }
                
        public Guid? UserConfigID { get; set; }

        [Association(ThisKey = nameof(UserConfigID), OtherKey = nameof(Data.UserConfig.ID))]
        public UserConfig UserConfig { get; set; }
    }
}
