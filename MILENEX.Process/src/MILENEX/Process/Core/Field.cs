/*
 * Holds the description of one field with no behavior: its CLR type, names, kind, flags,
 * attributes, current value, source type and nested child fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace MILENEX.Process.Core
{
    public class Field
    {
        public Type Type { get; set; }
        public string Name { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// Newtonsoft.Json writes and reads FieldType as the enum member's name, not its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public FieldType FieldType { get; set; }
        public bool ReadOnly { get; set; }
        public bool IsPrimaryKey { get; set; }
        public List<Object> Attributes { get; set; }
        public Object Value { get; set; }
        public Type SourceType { get; set; }
        public bool Visible { get; set; }
        public List<Field> ChildSources { get; set; }

    }
}
