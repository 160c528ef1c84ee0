/*
 * Holds text tied to a document ID, with no serialization attributes.
 */
using System;

namespace Version1
{
    public class Group
    {
        public string Text { get; set; }
        public Guid DocumentID { get; set; }
        public string InnerText { get; set; }
    }
}
