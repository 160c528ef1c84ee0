/*
 * Holds one annotation as an opt-in JSON record, so only JsonProperty members are written and Doc,
 * Entity, Tag and HtmlAnchor stay in memory. Assigning a non-null Doc or Entity copies its ID into
 * DocumentID or EntityID, which carry the link in JSON; a null assignment is ignored and leaves
 * both unchanged. Each new instance gets a fresh random ID.
 */
using Newtonsoft.Json;
using System;

namespace Version1
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AnnotationProxy2
    {
        #region Properties

        [JsonProperty]
        public Guid ID { get; set; }

        private DocumentProxy _doc;
        public DocumentProxy Doc
        {
            get
            {
                return _doc;
            }
            set
            {
                if (value != null)
                {
                    _doc = value;
                    // The ID is copied at assignment, so a later change to the document's ID does
                    // not update DocumentID.
                    DocumentID = value.ID;
                }
            }
        }
        [JsonProperty]
        public Guid? DocumentID { get; set; }

        [JsonProperty]
        public int BeginChar { get; set; }

        [JsonProperty]
        public string Typ { get; set; }

        [JsonProperty]
        public int EndChar { get; set; }

        private EntityProxy _entity;
        public EntityProxy Entity
        {
            get
            {
                return _entity;
            }
            set
            {
                if (value != null)
                {
                    _entity = value;
                    EntityID = value.ID;
                }
            }
        }

        [JsonProperty]
        public Guid? EntityID { get; set; }

        [JsonProperty]
        public string Text { get; set; }

        [JsonProperty]
        public string Rule { get; set; }

        [JsonProperty]
        public string Title { get; set; }

        public object Tag { get; set; }
        public string HtmlAnchor { get; set; }
        [JsonProperty]
        public string CorrectText { get; set; }
        
        #endregion

        #region Constructors
        public AnnotationProxy2()
        {
            // When deserializing JSON that contains ID, Newtonsoft overwrites this generated
            // value.
            ID = Guid.NewGuid();
        }
        #endregion       
    }
}
