using System;
using System.Collections.Generic;

namespace MILENEX.Rule.Migration
{
    /// <summary>
    /// Описание свойств конфигурации для миграции.
    /// Имя, тип и значение по умолчанию задаются в Name, Typ и DefValue соответственно.
    /// Свойства вложенных в него объектов описываются в Children.
    /// </summary>
    public class MigrationProp
    {
        public string Name = "";
        public Type Typ = null;
        public object DefValue = null;
        /// <summary>
        /// Null marks a leaf column. A list, even an empty one, makes this a nested source.
        /// </summary>
        public List<MigrationProp> Children = null;

        public MigrationProp() {}

        public MigrationProp(string name = "", Type typ = null, object dv = null, List<MigrationProp> children = null)
        {
            Name = name;
            Typ = typ;
            DefValue = dv;
            Children = children;
        }
    }
}
