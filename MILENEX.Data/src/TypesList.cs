using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
namespace MILENEX.Data
{
    using System;
    using System.Collections.Generic;

    using LinqToDB.Mapping;

    /// <summary>
    /// Источник объектов
    /// </summary>
    [Table(Name = "Source")]
    public class Source
    {
        /// <summary>
        /// Первичный ключ
        /// </summary>
        [PrimaryKey, NotNull, Column("ID")]
        public System.Guid ID { get; set; } // uniqueidentifier (Primary key)

        /// <summary>
        /// Наименование
        /// </summary>
        [Column(Name = "Name", Length = 200), NotNull]
        public string Name { get; set; } // nvarchar(200)

        /// <summary>
        /// Описание
        /// </summary>
        [Column(Name = "Description"), Nullable]
        public string Description { get; set; } // nvarchar(MAX)

        /// <summary>
        /// Carries no mapping attribute, unlike the mapped columns around it.
        /// </summary>
        public SourceType Type { get; set; }

        /// <summary>
        /// Лимит коррекции
        /// </summary>
        [Column(Name = "RaitingLimit"), Nullable]
        public int? RaitingLimit { get; set; } // int

        /// <summary>
        /// Блокировать все события по других объектам на период коррекции рейтинга (100% негатива)
        /// </summary>
        [Column(Name = "EnableChange"), Nullable]
        public bool? EnableChange { get; set; } // bit

        /// <summary>
        /// Дата сброса рейтинга
        /// </summary>
        [Column(Name = "RaitingResetDate"), NotNull]
        public System.DateTimeOffset RaitingResetDate { get; set; } // datetimeoffset(7)

        /// <summary>
        /// Carries no mapping attribute, like Type, SourceType, ItemType, Items and ItemTypeType.
        /// </summary>
        public System.Guid? RuleConfigID { get; set; }

        public string SourceType { get; set; }
        public string ItemType { get; set; }

        /// <summary>
        /// Процент процентный данных
        /// </summary>
        [Column(Name = "RaitingPercentNegative"), NotNull]
        public int RaitingPercentNegative { get; set; } // int

        /// <summary>
        /// Кол-во подтвержденных объектов
        /// </summary>
        [Column(Name = "RaitingOk"), NotNull]
        public int RaitingOk { get; set; } // int

        /// <summary>
        /// Кол-во отрицаний объектов
        /// </summary>
        [Column(Name = "RaitingOff"), NotNull]
        public int RaitingOff { get; set; } // int

        /// <summary>
        /// Для работы при превышение порога кол-во подтвержденных объектов и выше порога кол-ва отрицаний объектов
        /// </summary>
        [Column(Name = "RaitingManyNegative"), NotNull]
        public int RaitingManyNegative { get; set; } // int

        /// <summary>
        /// Выключить автозагрузку при превышение порога кол-во подтвержденных объектов и выше порога кол-ва отрицаний объектов
        /// </summary>
        [Column(Name = "RaitingStop"), NotNull]
        public int RaitingStop { get; set; } // int

        /// <summary>
        /// Untyped item list. ItemTypeType holds the runtime type of these items.
        /// </summary>
        public List<object> Items { get; set; }

        /// <summary>
        /// Kept out of XML serialization. A System.Type value is not written with the rest of the
        /// object.
        /// </summary>
        [XmlIgnore]
        public System.Type ItemTypeType { get; set; }

        /// <summary>
        /// Связь с объектом
        /// </summary>
        [Column(Name = "ObjectID"), NotNull]
        public System.Guid ObjectID { get; set; } // uniqueidentifier


        /// <summary>
        /// Object_Source
        /// </summary>
        [Association(ThisKey = "ObjectID", OtherKey = "ID")]
        public Object Object { get; set; }

        /// <summary>
        /// Доступен пользователю для просмотра в разделе «Меню эксперта» > «Список объектов».
        /// </summary>
        [Column(Name = "VisibleToExpert"), Nullable]
        public bool? VisibleToExpert { get; set; } // bit

        /// <summary>
        /// Статус
        /// </summary>
        [Column(Name = "Status"), Nullable]
        [JsonConverter(typeof(StringEnumConverter))]
        public SourceStatus? Status { get; set; } // nvarchar(200)
    }

    /// <summary>
    /// Рейтинг объекта
    /// </summary>
    [Table(Name = "SourceItemRaiting")]
    public class SourceItemRaiting
    {
        /// <summary>
        /// Первичный ключ
        /// </summary>
        [PrimaryKey, NotNull, Column("ID")]
        public System.Guid ID { get; set; } // uniqueidentifier (Primary key)

        /// <summary>
        /// Объект
        /// </summary>
        [Column(Name = "SourceID"), NotNull]
        public System.Guid SourceID { get; set; } // uniqueidentifier

        /// <summary>
        /// Object_SourceItemRaiting
        /// </summary>
        [Association(ThisKey = "SourceID", OtherKey = "ID")]
        public Object Object { get; set; }

        /// <summary>
        /// Объект
        /// </summary>
        [Column(Name = "ItemID"), NotNull]
        public System.Guid? ItemID { get; set; } // uniqueidentifier

        /// <summary>
        /// Рейтинг подтверждения
        /// </summary>
        [Column(Name = "RaitingAccept"), Nullable]
        public int RaitingAccept { get; set; } // int

        /// <summary>
        /// Рейтинг отклонения
        /// </summary>
        [Column(Name = "RaitingNotAccept"), Nullable]
        public int RaitingNotAccept { get; set; } // int

        public string Status
        {
            get
            {
                // Without a loaded Object and its Source there is nothing to compute against, so
                // the status is an empty string rather than one of the named states.
                if (this.Object == null || this.Object.Source == null)
                    return "";

                // RaitingLimit is int?, so max is int?. When the limit is null, max is null and
                // "RaitingNotAccept < max" is false, so a non-"Выкл" mode always falls through to
                // "Много негатива" or "Остановлен". For example, 40 accepted, 20 percent and a
                // limit of 3 give 40*20/80 + 3 = 13: 12 rejections is OK, 13 is not.
                var max = this.Object.Source.RaitingPercentNegative == 100
                    ? (this.Object.Source.RaitingLimit.HasValue ? int.MaxValue : (int?)null)
                    : (this.RaitingAccept * this.Object.Source.RaitingPercentNegative) / (100 - this.Object.Source.RaitingPercentNegative) + this.Object.Source.RaitingLimit;

                // Same order as the entity-type rating. An off mode is reported first, then the
                // threshold is checked, then the mode decides which over-threshold status to show.
                if (this.WorkMode == "Выкл")
                    return "Выкл";
                else if (this.RaitingNotAccept < max)
                    return "OK";
                else if (this.WorkMode == "Вкл")
                    return "Много негатива";
                else
                    return "Остановлен";
            }
        }

        /// <summary>
        /// Режим работы
        /// </summary>
        [Column(Name = "WorkMode"), Nullable]
        public string WorkMode { get; set; } // nvarchar(200)
        [Column(Name = "IsNorm"), Nullable]
        public bool IsNorm { get; set; } // bit
    }

    /// <summary>
    /// Типы объектов
    /// </summary>
    [Table(Name = "Type")]
    public class Type
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        [PrimaryKey, NotNull, Column("ID")]
        public System.Guid ID { get; set; } // uniqueidentifier (Primary key)

        /// <summary>
        /// Наименование
        /// </summary>
        [Column(Name = "Name", Length = 200), NotNull]
        public string Name { get; set; } // nvarchar(200)

        /// <summary>
        /// Полное наименование
        /// </summary>
        [Column(Name = "FullName", Length = 200), NotNull]
        public string FullName { get; set; } // nvarchar(200)

        /// <summary>
        /// Тип первичного ключа
        /// </summary>
        [Column(Name = "PKType", Length = 200), Nullable]
        public string PKType { get; set; } // nvarchar(200)

        /// <summary>
        /// Расширенный редактор
        /// </summary>
        [Column(Name = "ExtendedEditor"), Nullable]
        public bool ExtendedEditor { get; set; } // bit

        /// <summary>
        /// Перечисления для редактора
        /// </summary>
        [Column(Name = "EnumItems"), Nullable]
        public string EnumItems { get; set; } // nvarchar(MAX)


        /// <summary>
        /// Type_Property_FK_Property_Type
        /// </summary>
        [Association(ThisKey="ID", OtherKey="TypeID")]
        public List<MILENEX.Data.Property> Properties { get; set; }
    }
}
