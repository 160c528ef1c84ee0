using LinqToDB.Mapping;
using System;
using LinqToDB.Metadata;

namespace MILENEX.Data
{
    /// <summary>
    /// Аннотация
    /// </summary>
    [Table("Annotation")]
    public class Annotation
    {
        /// <summary>
        /// Primary key; with no identity column declared, it must be set before insert.
        /// </summary>
        [PrimaryKey() , NotNull]
        public Guid ID { get; set; }

        /// <summary>
        /// Заголовок правила
        /// </summary>
        [Nullable, Column(Name = "RuleTitle", Length = 400)]
        public string RuleTitle { get; set; }

        /// <summary>
        /// Аспект проверки
        /// </summary>
        [Column(Name = "Aspect", Length = 400), Nullable]
        public string Aspect { get; set; }

        /// <summary>
        /// Путь
        /// </summary>
        [Column(Name = "Path", Length = 400), NotNull]
        public string Path { get; set; }

        /// <summary>
        /// Имя проблемы
        /// </summary>
        [Nullable, Column(Name = "ProblemName", Length = 400)]
        public string ProblemName { get; set; }

        /// <summary>
        /// Код проблемы
        /// </summary>
        [Nullable, Column(Name = "ProblemCode", Length = 400)]
        public string ProblemCode { get; set; }

        /// <summary>
        /// Комментарий
        /// </summary>
        [Nullable, Column(Name = "Comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Время фиксации ошибки
        /// </summary>
        [Nullable, Column(Name = "Create")]
        public DateTimeOffset Create { get; set; }

        /// <summary>
        /// Позиция подходящего текста, от которой добавляется/удаляется текст или происходит тегирование
        /// </summary>
        [Nullable, Column(Name = "BeginChar")]
        public int BeginChar { get; set; }

        /// <summary>
        /// Позиция подходящего текста, до которой добавляется/удаляется текст или происходит тегирование
        /// </summary>
        [Nullable, Column(Name = "EndChar")]
        public int EndChar { get; set; }

        /// <summary>
        /// Код Проблемы
        /// </summary>
        [Nullable, Column(Name = "ProblemID")]
        public Guid? ProblemID { get; set; }

        /// <summary>
        /// Navigation only, loaded when a query asks for it; ProblemID may be null, so this can
        /// stay null.
        /// </summary>
        [Association(ThisKey = nameof(ProblemID), OtherKey = nameof(Problem.ID))]
        public Problem Problem { get; set; }

        /// <summary>
        /// Код Правила
        /// </summary>
        [Nullable, Column(Name = "RuleID")]
        public Guid? RuleID { get; set; }

        /// <summary>
        /// RuleID is nullable, so this navigation may be null even when RuleTitle is filled.
        /// </summary>
        [Association(ThisKey = nameof(RuleID), OtherKey = nameof(Rule.ID))]
        public Rule Rule { get; set; }

        /// <summary>
        /// Код Аспекта
        /// </summary>
        [Nullable, Column(Name = "AspectID")]
        public Guid? AspectID { get; set; }

        /// <summary>
        /// Код источника данных
        /// </summary>
        [Nullable, Column(Name = "SourceID")]
        public Guid? SourceID { get; set; }
        /// <summary>
        /// Связь с элементом источника данных
        /// </summary>
        [Nullable, Column(Name = "SourceItemID")]
        public Guid? SourceItemID { get; set; }

        /// <summary>
        /// Marked Nullable but typed as a non-nullable Guid, so a row without an instance reads
        /// back as Guid.Empty, not null.
        /// </summary>
        [Nullable, Column(Name = "InstanceID")]
        public Guid InstanceID { get; set; }

        /// <summary>
        /// Joins on InstanceID; with Guid.Empty stored, no Instance row matches and the navigation
        /// stays null.
        /// </summary>
        [Association(ThisKey = nameof(InstanceID), OtherKey = nameof(Data.Instance.ID))]
        public Instance Instance { get; set; }

        /// <summary>
        /// Тип аннотации
        /// </summary>
        [Column("Typ"), Nullable]          
        public string Typ { get; set; }

        /// <summary>
        /// Текст аннотации
        /// </summary>
        [Column("Text"), Nullable]          
        public string Text { get; set; }

        /// <summary>
        /// Исправленный текст аннотации
        /// </summary>
        [Column("CorrectText"), Nullable]
        public string CorrectText { get; set; }

        /// <summary>
        /// Free text kept apart from Comment and from the CommentExpert rows.
        /// </summary>
        [Column("CommentAdmin"), Nullable]
        public string CommentAdmin { get; set; }

        /// <summary>
        /// Статус, устанавливаемый в приложении
        /// </summary>
        [Column("Status"), Nullable]
        public string Status { get; set; }

        /// <summary>
        /// ID проверяемого документа
        /// </summary>
        [Column("DocumentID"), Nullable]
        //у проверяемого документа Guid задается при проверке через Tezis, для коифигов ID числовое
        public string DocumentID { get; set; }

        /// <summary>
        /// Id тега сохраняется по нажатию кнопки удалить/согласовать
        /// </summary>
        [Column("EntityID"), Nullable]
        public Guid? EntityID { get; set; }

        /// <summary>
        /// Для тегов конфига
        /// </summary>
        [Nullable, Column(Name = "FileID")]
        public Guid? FileID { get; set; }

        /// <summary>
        /// Set only for config tags; for annotations of checked documents FileID is null and this
        /// stays empty.
        /// </summary>
        [Association(ThisKey = nameof(FileID), OtherKey = nameof(Data.File.ID))]
        public File File { get; set; }

        /// <summary>
        /// Null and false both have to be read as not deleted by any filter on this flag.
        /// </summary>
        [Column(Name = "IsDeleted"), Nullable]
        public bool? IsDeleted { get; set; }
    }
}
