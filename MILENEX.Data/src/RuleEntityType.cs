using System;

namespace MILENEX.Data
{
    using System;

    using LinqToDB.Mapping;

    /// <summary>
    /// Соответствие вида объекта для правила
    /// </summary>
    public class RuleEntityType
    {
        /// <summary>
        /// Первичный ключ
        /// </summary>
        [PrimaryKey, NotNull, Column("ID")]
        public System.Guid ID { get; set; } // uniqueidentifier (Primary key)

        /// <summary>
        /// Тип объекта
        /// </summary>
        [Column(Name = "EntityTypeName"), NotNull]
        public string EntityTypeName { get; set; } // nvarchar(200)

        /// <summary>
        /// Правило
        /// </summary>
        [Column(Name = "RuleID"), NotNull]
        public System.Guid RuleID { get; set; } // uniqueidentifier


        /// <summary>
        /// Rule_RuleEntityType
        /// </summary>
        [Association(ThisKey="RuleID", OtherKey="ID")]
        public Rule Rule { get; set; }

        /// <summary>
        /// Тип
        /// </summary>
        [Column(Name = "EntityTypeID"), Nullable]
        public Guid? EntityTypeID { get; set; } // uniqueidentifier


        /// <summary>
        /// EntityType_RuleEntityType
        /// </summary>
        [Association(ThisKey="EntityTypeID", OtherKey="ID")]
        public EntityType EntityType { get; set; }
    }
}
