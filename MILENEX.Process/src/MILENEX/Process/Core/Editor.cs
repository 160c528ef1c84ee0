using System;
using System.Collections.Generic;
using LinqToDB;
using LinqToDB.Data;
using MILENEX.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MILENEX.Process.Core
{
    public class Editor
    {
        /// <summary>
        /// Writes one item of a source (a list of a rule configuration): one value of child per
        /// property of the source's type, holding the item's member of that name as JSON.
        /// </summary>
        public static void FillSource(MILENEX.Data.Object child, JObject item, MILENEX.Data.Object source, DataConnection d, Guid parentId)
        {
            foreach (var property in source.Type.Properties)
            {
                var value = new ObjectValue
                {
                    ID = Guid.NewGuid(),
                    ObjectID = child.ID,
                    PropertyID = property.ID,
                    Value = JsonConvert.SerializeObject(item[property.Name])
                };
                d.Insert(value);
                child.Values.Add(value);
            }
        }
    }
}
