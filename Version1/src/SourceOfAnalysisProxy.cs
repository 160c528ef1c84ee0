/*
 * Bundles one analysis result (log, documents, annotations, entities, and keyed lists of groups
 * and errors) into a single opt-in JSON object. Every collection starts empty, so a fresh instance
 * serializes with no null lists. ID has no JsonProperty and is left out of the output.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Version1
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SourceOfAnalysisProxy
    {
        public Guid ID { get; set; }

        [JsonProperty]
        public List<Tuple<string, Dictionary<string, string>>> Log = new List<Tuple<string, Dictionary<string, string>>>();

        [JsonProperty]
        public List<DocumentProxy> Documents = new List<DocumentProxy>();

        [JsonProperty]
        public List<AnnotationProxy2> Annotations = new List<AnnotationProxy2>();

        [JsonProperty]
        public List<EntityProxy> Entities = new List<EntityProxy>();

        [JsonProperty]
        public Dictionary<string, List<Group>> Groups = new Dictionary<string, List<Group>>();

        [JsonProperty]
        public Dictionary<string, List<Group>> Errors = new Dictionary<string, List<Group>>();
    }
}
