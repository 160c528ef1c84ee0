/*
 * Describes one source document as an opt-in JSON record, so HtmlAnchor and the Tag dictionary
 * exist only in memory.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Version1
{
    [JsonObject(MemberSerialization.OptIn)]
    public class DocumentProxy
    {
        [JsonProperty]
        public string FileName;
        [JsonProperty]
        public string ErrorMessage;
        [JsonProperty]
        public string PlainText;
        public string HtmlAnchor;

        #region Properties
        [JsonProperty]
        public System.Guid ID { get; set; }

        [JsonProperty]
        public List<EntityProxy> Attributes { get; set; }

        [JsonProperty]
        public string Type { get; set; }
        #endregion

        /// <summary>
        /// Starts empty so callers can add keys without a null check.
        /// </summary>
        public Dictionary<string, object> Tag { get; set; } = new Dictionary<string, object>();
    }

}
