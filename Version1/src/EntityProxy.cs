/*
 * Defines an entity and the character spans it covers, both as opt-in JSON records. An EntityProxy
 * links to its document and an optional parent through nullable IDs and gets a fresh random ID on
 * construction. InnerSpelling and RuleObject are never serialized, while Tag is written as
 * whatever object it holds.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Version1
{
    [JsonObject(MemberSerialization.OptIn)]
    public class EntityArea
    {
        [JsonProperty]
        public int From { get; set; }

        [JsonProperty]
        public int To { get; set; }
    }

    /// <summary>
    /// Вспомогательный класс - прокси для сериализации сущности
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class EntityProxy
    {
        #region Properties

        [JsonProperty]
        public Guid ID { get; set; }

        [JsonProperty]
        public Guid? DocumentID { get; set; }

        [JsonProperty]
        public List<EntityArea> Areas { get; set; }

        [JsonProperty]
        public string Spelling;

        public string InnerSpelling;

        [JsonProperty]
        public string Name { get; set; }

        [JsonProperty]
        public string Typ;

        [JsonProperty]
        public Guid? ParentID { get; set; }
        #endregion

        public object RuleObject;
        [JsonProperty]
        public object Tag;

        #region Constructors
        public EntityProxy()
        {
            ID = Guid.NewGuid();
        }
        #endregion
    }
}
