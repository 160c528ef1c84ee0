/*
 * Records changes to a rule's configuration as a list of MigrationMeta entries instead of carrying
 * them out. A subclass implements Apply and Revert by calling its protected helpers. GetApplyMeta
 * or GetRevertMeta first resets the shared metaInfos list, then runs the matching method, then
 * returns whatever the helpers appended. Each entry carries a column name, the name of the source
 * it belongs to and the kind of change. Typed changes also carry a DbType, which GetDbType picks
 * from the .NET type.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace MILENEX.Rule.Migration
{
    public abstract class BaseMigration : IMigration
    {
        /// <summary>
        /// Collector shared by the helpers. It stays null until GetApplyMeta or GetRevertMeta
        /// creates it, so calling Apply or Revert directly records nothing.
        /// </summary>
        private List<MigrationMeta> metaInfos { get; set; }

        abstract public long GetVersion();

        abstract public string GetRuleName();

        abstract public void Apply();

        abstract public void Revert();

        /// <summary>
        /// Добавить свойство в update правила.
        /// </summary>
        /// <param name="fieldName">Имя пропсерти и колонка в бд.</param>
        /// <param name="type">Тип, по которому определяется DbType колонки бд.</param>
        /// <param name="defaultValue">Значение по умолчанию.</param>
        virtual protected void AddConfig(string fieldName, Type type, object defaultValue,
            string parentSourceName = "")
        {
            // A generic type that is not Nullable<T>, such as List<string>, is recorded as a
            // nested source named fieldName rather than as a column. Because int? has an
            // underlying type, it falls through to the column branch.
            if (type.IsGenericType && Nullable.GetUnderlyingType(type) == null)
            {
                AddSourceConfig(fieldName, parentSourceName);
            }
            else
            {
                var dbType = GetDbType(type);
                if (metaInfos != null)
                {
                    // A null default is stored as an empty string; any other default is stored
                    // through ToString, so 5 becomes "5".
                    metaInfos.Add(new MigrationMeta(parentSourceName, fieldName,
                        MigrationMetaType.Add, dbType, defaultValue != null ? defaultValue.ToString() : string.Empty));
                }
            }
        }


        /// <summary>
        /// Удалить свойство из update правила.
        /// </summary>
        /// <param name="fieldName">Имя пропсерти и колонка в бд.</param>
        virtual protected void DeleteConfig(string fieldName, string parentSourceName = "")
        {
            if (metaInfos != null)
            {
                metaInfos.Add(new MigrationMeta(parentSourceName, fieldName,
                    MigrationMetaType.Delete));
            }
        }

        /// <summary>
        /// Изменить тип свойства в update правила.
        /// </summary>
        /// <param name="fieldName">Имя пропсерти и колонка в бд.</param>
        /// <param name="type">Тип, по которому определяется DbType колонки бд.</param>
        /// <param name="defaultValue">Значение по умолчанию.</param>
        virtual protected void ChangeTypeConfig(string fieldName, Type type, object defaultValue,
            string parentSourceName = "")
        {
            var dbType = GetDbType(type);
            if (metaInfos != null)
            {
                metaInfos.Add(new MigrationMeta(parentSourceName, fieldName,
                    MigrationMetaType.ChangeType, dbType, defaultValue != null ? defaultValue.ToString() : string.Empty));
            }
        }

        /// <summary>
        /// Переименовать свойство в update правила.
        /// </summary>
        /// <param name="fieldName">Имя пропсерти и новая колонка в бд.</param>
        /// <param name="oldName">Старое имя пропсерти и старая колонка в бд.</param>
        virtual protected void RenameConfig(string fieldName, string oldName, string parentSourceName = "")
        {
            if (metaInfos != null)
            {
                // A rename gets AnsiString and an empty default in every case, because only the
                // new name and oldName take part in it.
                metaInfos.Add(new MigrationMeta(parentSourceName, fieldName,
                    MigrationMetaType.Rename, DbType.AnsiString, string.Empty, oldName));
            }
        }

        /// <summary>
        /// Records a nested source, a group of properties, under parentName; with the default empty
        /// parent it sits at the top level.
        /// </summary>
        virtual protected void AddSourceConfig(string sourceName, string parentName = "")
        {
            if (metaInfos != null)
            {
                metaInfos.Add(new MigrationMeta(parentName, sourceName, MigrationMetaType.AddSource,
                    DbType.AnsiString, string.Empty));
            }
        }

        /// <summary>
        /// Maps a .NET type to its DbType by exact lookup over the primitive types, string, Guid,
        /// the date types, byte[] and their nullable forms. Any other type, for example a custom
        /// class, falls back to DbType.String.
        /// </summary>
        private DbType GetDbType(Type type)
        {
            var dic = new System.Collections.Generic.Dictionary<Type, DbType>();

            dic = new Dictionary<Type, DbType>();
            dic[typeof(byte)] = DbType.Byte;
            dic[typeof(sbyte)] = DbType.SByte;
            dic[typeof(short)] = DbType.Int16;
            dic[typeof(ushort)] = DbType.UInt16;
            dic[typeof(int)] = DbType.Int32;
            dic[typeof(uint)] = DbType.UInt32;
            dic[typeof(long)] = DbType.Int64;
            dic[typeof(ulong)] = DbType.UInt64;
            dic[typeof(float)] = DbType.Single;
            dic[typeof(double)] = DbType.Double;
            dic[typeof(decimal)] = DbType.Decimal;
            dic[typeof(bool)] = DbType.Boolean;
            dic[typeof(string)] = DbType.String;
            dic[typeof(char)] = DbType.StringFixedLength;
            dic[typeof(Guid)] = DbType.Guid;
            dic[typeof(DateTime)] = DbType.DateTime;
            dic[typeof(DateTimeOffset)] = DbType.DateTimeOffset;
            dic[typeof(byte[])] = DbType.Binary;
            dic[typeof(byte?)] = DbType.Byte;
            dic[typeof(sbyte?)] = DbType.SByte;
            dic[typeof(short?)] = DbType.Int16;
            dic[typeof(ushort?)] = DbType.UInt16;
            dic[typeof(int?)] = DbType.Int32;
            dic[typeof(uint?)] = DbType.UInt32;
            dic[typeof(long?)] = DbType.Int64;
            dic[typeof(ulong?)] = DbType.UInt64;
            dic[typeof(float?)] = DbType.Single;
            dic[typeof(double?)] = DbType.Double;
            dic[typeof(decimal?)] = DbType.Decimal;
            dic[typeof(bool?)] = DbType.Boolean;
            dic[typeof(char?)] = DbType.StringFixedLength;
            dic[typeof(Guid?)] = DbType.Guid;
            dic[typeof(DateTime?)] = DbType.DateTime;
            dic[typeof(DateTimeOffset?)] = DbType.DateTimeOffset;
            return dic.ContainsKey(type) ? dic[type] : DbType.String;
        }

        /// <summary>
        /// Each call starts a fresh list, so entries from an earlier call are not carried into the
        /// next. The list returned is the same object the helpers filled.
        /// </summary>
        public List<MigrationMeta> GetApplyMeta()
        {
            metaInfos = new List<MigrationMeta>();
            Apply();
            return metaInfos;
        }

        /// <summary>
        /// Same sequence as GetApplyMeta, but it runs Revert instead of Apply.
        /// </summary>
        public List<MigrationMeta> GetRevertMeta()
        {
            metaInfos = new List<MigrationMeta>();
            Revert();
            return metaInfos;
        }
    }
}
