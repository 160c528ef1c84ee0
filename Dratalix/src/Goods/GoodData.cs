/*
 * Holds a titled value with a color and the text items where it was found; ToString shows title
 * and value.
 */
using System.Collections.Generic;

using Dratalix.Unitext;

namespace Dratalix.Goods
{
    public class GoodData
    {
        public string Title;

        public string Value;

        public string Color;

        public override string ToString()
        {
            return string.Format("{0}: {1}", Title ?? "?", Value ?? "");
        }

        public List<UnitextItem> Locations = new List<UnitextItem>();
    }
}
