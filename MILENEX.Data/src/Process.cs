/*
 * Maps a Process row: name, code, description, statement, status and worker settings, with an
 * optional link to a PostProcessing step. Consumers and Rules are marked NotColumn, so LinqToDB
 * neither reads nor writes them. Code that needs them must fill them after a query.
 */
using LinqToDB.Mapping;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MILENEX.Data
{
    [Table(Name = "Process")]
    public class Process
    {
        [PrimaryKey, NotNull, Column("ID")]
        public Guid ID {get;set;}

        [Column(Name = "Name", Length = 200), Nullable]
        public string Name { get; set; }
        
        [NotColumn]
        public int Consumers { get; set; }

        [Column(Name = "Code", Length = 200), Nullable]
        public string Code { get; set; }

        [Column(Name = "Description", Length = 200), Nullable]
        public string Description { get; set; }

        [Column(Name = "DisableAutoOffRule"), Nullable]
        public bool? DisableAutoOffRule { get; set; }

        [Column(Name = "NeedWorkersCount"), Nullable]
        public int? NeedWorkersCount { get; set; }

        [Column(Name = "Statement", Length = 200), Nullable]
        public string Statement { get; set; }

        /// <summary>
        /// StringEnumConverter makes Json.NET write the status as its enum name instead of its
        /// number; null means no status is set.
        /// </summary>
        [Column(Name = "Status"), Nullable, JsonConverter(typeof(StringEnumConverter))]
        public ProcessStatus? Status { get; set; }

        /// <summary>
        /// Nullable; when null, the PostProcessing association has nothing to join and stays null.
        /// </summary>
        [Column(Name = "PostProcessingID"), Nullable]
        public Guid? PostProcessingID { get; set; }

        [Association(ThisKey = "PostProcessingID", OtherKey = "ID")]
        public PostProcessing PostProcessing { get; set; }

        [NotColumn]
        public List<Rule> Rules { get; set; }
    }
}
