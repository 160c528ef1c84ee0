/*
 * One weighted keyword of a text with optional positions; only Value and Tf are stored.
 */
using System.Collections.Generic;
using System.IO;
using Dratalix.Morph.Internal;

namespace Dratalix.Npa.Similar.Internal
{
    public class SimTerm
    {
        public string Value;

        public List<SimilarHighlightingFragment> Frags;

        public float Tf;

        public float Idf;

        public override string ToString()
        {
            return Value;
        }

        public void Serialize(Stream s)
        {
            // Truncated in place to 80 characters. That is at most 240 UTF-8 bytes, which fits
            // SerializeString's one-byte length below its null marker 255.
            if (Value.Length > 80)
                Value = Value.Substring(0, 80);
            SimDictNode.SerializeString(s, Value);
            SimDictNode.SerializeFloat(s, Tf);
        }

        public void Deserialize(ByteArrayWrapper b, ref int pos)
        {
            Value = b.DeserializeString(ref pos);
            Tf = SimDictNode.DeserializeFloat(b, ref pos);
        }
    }
}
