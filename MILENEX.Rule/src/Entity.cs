using System;
using System.Collections.Generic;

namespace MILENEX.Rule
{
    /// <summary>
    /// Решает две задачи:
    /// 1) позволяет выстроить иерархию из значений для разворотов разметки
    /// 2) позволяет прицепить произвольные данные к аспектам документа
    /// (см. также Annotation, а также ISourceOfAnalysis).
    /// Перечень поиска - ставится в IsInRuleList !
    /// </summary>
    public class Entity : System.IComparable<Entity>
    {
        #region ##### Данные аннотации #####

        /// <summary>
        /// Идентификатор сущности.
        /// Генерируется автоматически. По нему происходит обращение из аннотации.
        /// </summary>
        public string Id;

        /// <summary>
        /// Родительская сущность.
        /// </summary>
        public Entity Parent;

        /// <summary>
        /// Род сущности.
        /// </summary>
        public string Spelling;

        /// <summary>
        /// Обнаруженное имя.
        /// </summary>
        public string Value;

        /// <summary>
        /// Тип сущности, который определяется при характерных ошибках.
        /// </summary>
        public string Typ;

        /// <summary>
        /// Входит ли сущность в перечень.
        /// </summary>
        public bool IsInRuleList;

        /// <summary>
        /// Порядковый номер.
        /// </summary>
        public int OrderNum;

        /// <summary>
        /// Тег.
        /// </summary>
        public object Tag;

        /// <summary>
        /// Произвольный набор свойств.
        /// </summary>
        public Dictionary<string, string> Properties =
             new Dictionary<string, string>();



        /// <summary>
        /// Идентификатор родителя.
        /// </summary>
        public string ParentId;

        #endregion

        #region ##### Сопровождающие функции #####

        /// <summary>
        /// Конструктор.
        /// </summary>
        public Entity()
        {
            // Unlike annotation Ids, entity Ids have no prefix.
            Id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Возвращает произвольную строку из полей массива Properties.
        /// </summary>
        public string GetProperty(string name)
        {
            string res;
            Properties.TryGetValue(name, out res);
            return res;
        }

        /// <summary>
        /// Устанавливает произвольную строку в поля массива Properties.
        /// </summary>
        public void SetProperty(string name, string value)
        {
            // Null removes the key, so a null value is never stored by this method.
            if (value == null)
            {
                if (Properties.ContainsKey(name))
                    Properties.Remove(name);
            }
            else if (Properties.ContainsKey(name))
                Properties[name] = value;
            else
                Properties.Add(name, value);
        }


        /// <summary>
        /// Добавить в свойства сущности информацию о компоненте конфигурации.
        /// </summary>
        public void AddItemInfo(RuleConfigItemBase it)
        {
            if (it == null)
                return;
            // An existing sourceid or itemid is never overwritten.
            if (it.SourceId != null)
                if (!Properties.ContainsKey("sourceid"))
                    Properties.Add("sourceid", it.SourceId);
            if (it.ItemId != null)
                if (!Properties.ContainsKey("itemid"))
                    Properties.Add("itemid", it.ItemId);
        }

        public override string ToString()
        {
            // Falls back to Spelling, then "?".
            return Value ?? Spelling ?? "?";
        }

        /// <summary>
        /// Order is Typ, then OrderNum, then Spelling, then Value, then the parent chain. A null
        /// string is treated as "?".
        /// </summary>
        public int CompareTo(Entity other)
        {
            int res = string.Compare(Typ ?? "?", other.Typ ?? "?");
            if (res != 0)
                return res;

            if (OrderNum < other.OrderNum)
                return -1;
            else if (OrderNum > other.OrderNum)
                return 1;

            res = string.Compare(Spelling ?? "?", other.Spelling ?? "?");
            if (res != 0)
                return res;

            res = string.Compare(Value ?? "?", other.Value ?? "?");
            if (res != 0)
                return res;

            // Entities without a parent sort after those that have one. Parent chains are compared
            // recursively, so a cycle would never end.
            if (Parent == null && other.Parent == null)
                return 0;
            if (Parent != null && other.Parent != null)
                return Parent.CompareTo(other.Parent);
            if (Parent == null)
                return 1;
            if (other.Parent == null)
                return -1;

            return 0;
        }

        /// <summary>
        /// Сравнить с другой сущностью.
        /// </summary>
        public bool IsEquals(Entity a)
        {
            // Parent, Id and Tag are not compared. Properties are checked one-sided, as in
            // Annotation.IsEquals.
            if (Typ != a.Typ)
                return false;
            if (Spelling != a.Spelling)
                return false;
            if (Value != a.Value)
                return false;
            if (OrderNum != a.OrderNum)
                return false;
            foreach (var p in Properties)
            {
                if (!a.Properties.ContainsKey(p.Key))
                    return false;
                if (a.Properties[p.Key] != p.Value)
                    return false;
            }

            return true;
        }
        #endregion
    }
}
