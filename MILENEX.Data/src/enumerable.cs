using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using LinqToDB.Mapping;

namespace MILENEX.Data
{
    /// <summary>
    /// Типы действий применения правил
    /// </summary>
    public enum ActionType
    {
        /// <summary>
        /// Применить
        /// </summary>
        [EnumMember(Value = "Apply")]
        [MapValue("Apply")]
        Apply = 1,

        /// <summary>
        /// Отменить
        /// </summary>
        [EnumMember(Value = "Revert")]
        [MapValue("Revert")]
        Revert = 2
    }

    /// <summary>
    /// Состояние загрузки объектов
    /// </summary>
    public enum BlockerTaskState
    {
        /// <summary>
        /// Создана
        /// </summary>
        [EnumMember(Value = "Created")]
        [MapValue("Created")]
        Created = 1,
        /// <summary>
        /// Запущена
        /// </summary>
        [EnumMember(Value = "Running")]
        [MapValue("Running")]
        Running = 2,
        /// <summary>
        /// Загружена
        /// </summary>
        [EnumMember(Value = "Success")]
        [MapValue("Success")]
        Success = 3,
        /// <summary>
        /// Ошибка запуска загрузки
        /// </summary>
        [EnumMember(Value = "Error")]
        [MapValue("Error")]
        Error = 4
    }

    /// <summary>
    /// Состояние процессов
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum InstanceStatus
    {
        /// <summary>
        /// Не запущен
        /// </summary>
        [EnumMember(Value = "NotStarted")]
        [MapValue("NotStarted")]
        NotStarted = 0,

        /// <summary>
        /// Ошибка при запуске
        /// </summary>
        [EnumMember(Value = "FailedOnStart")]
        [MapValue("FailedOnStart")]
        FailedOnStart = 1,

        /// <summary>
        /// В работе
        /// </summary>
        [EnumMember(Value = "InProgress")]
        [MapValue("InProgress")]
        InProgress = 2,

        /// <summary>
        /// Возникла ошибка
        /// </summary>
        [EnumMember(Value = "ErrorOccurred")]
        [MapValue("ErrorOccurred")]
        ErrorOccurred = 3,

        /// <summary>
        /// Остановлен пользователем
        /// </summary>
        [EnumMember(Value = "StoppedByUser")]
        [MapValue("StoppedByUser")]
        StoppedByUser = 4,

        /// <summary>
        /// Завершен
        /// </summary>
        [EnumMember(Value = "Completed")]
        [MapValue("Completed")]
        Completed = 5,

        /// <summary>
        /// При запуске – повторное выполнение
        /// </summary>
        [EnumMember(Value = "FailedOnStartRetrying")]
        [MapValue("FailedOnStartRetrying")]
        FailedOnStartRetrying = 6,

        /// <summary>
        /// При выполнении –повторное выполнение
        /// </summary>
        [EnumMember(Value = "ErrorOccurredRetrying")]
        [MapValue("ErrorOccurredRetrying")]
        ErrorOccurredRetrying = 7,

        /// <summary>
        /// Возникло переполнение счётчика видимых изменений
        /// </summary>
        [EnumMember(Value = "ViewQueryOverflow")]
        [MapValue("ViewQueryOverflow")]
        ViewQueryOverflow = 8,

        /// <summary>
        /// Отмена
        /// </summary>
        [EnumMember(Value = "Canceled")]
        [MapValue("Canceled")]
        Canceled = 15,

        /// <summary>
        /// Подтверждено
        /// </summary>
        [EnumMember(Value = "Approved")]
        [MapValue("Approved")]
        Approved = 16,

        /// <summary>
        /// Отклонено
        /// </summary>
        [EnumMember(Value = "Rejected")]
        [MapValue("Rejected")]
        Rejected = 17
    }

    /// <summary>
    /// Типы действий над объектами
    /// </summary>
    public enum MetaType
    {
        /// <summary>
        /// Добавление
        /// </summary>
        [EnumMember(Value = "Add")]
        [MapValue("Add")]
        Add = 1,

        /// <summary>
        /// Удаление
        /// </summary>
        [EnumMember(Value = "Delete")]
        [MapValue("Delete")]
        Delete = 2,

        /// <summary>
        /// Изменение типа
        /// </summary>
        [EnumMember(Value = "ChangeType")]
        [MapValue("ChangeType")]
        ChangeType = 3,

        /// <summary>
        /// Переименовать
        /// </summary>
        [EnumMember(Value = "Rename")]
        [MapValue("Rename")]
        Rename = 4,

        /// <summary>
        /// Добавление источника
        /// </summary>
        [EnumMember(Value = "AddSource")]
        [MapValue("AddSource")]
        AddSource = 5
    }

    /// <summary>
    /// Состояние процессов
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ProcessStatus
    {
        /// <summary>
        /// Активен
        /// </summary>
        [EnumMember(Value = "Active")]
        [MapValue("Active")]
        Active = 1,

        /// <summary>
        /// В архиве
        /// </summary>
        [EnumMember(Value = "InActive")]
        [MapValue("InActive")]
        InActive = 0,

        /// <summary>
        /// Архив
        /// </summary>
        [EnumMember(Value = "Archived")]
        [MapValue("Archived")]
        Archived = 2,
    }

    /// <summary>
    /// Состояние постобработки
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PostProcessingStatus
    {
        /// <summary>
        /// Не используется
        /// </summary>
        [EnumMember(Value = "UnUsed")]
        [MapValue("UnUsed")]
        UnUsed = 0,

        /// <summary>
        /// Активна
        /// </summary>
        [EnumMember(Value = "Active")]
        [MapValue("Active")]
        Active = 1,

        /// <summary>
        /// В архиве
        /// </summary>
        [EnumMember(Value = "InActive")]
        [MapValue("InActive")]
        InActive = 2,

        /// <summary>
        /// Архив
        /// </summary>
        [EnumMember(Value = "Archived")]
        [MapValue("Archived")]
        Archived = 3,
    }

    /// <summary>
    /// Состояние процессов применения правил
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RuleLogStatus
    {
        /// <summary>
        /// Ошибка
        /// </summary>
        [EnumMember(Value = "Error")]
        [MapValue("Error")]
        Error = 1,

        /// <summary>
        /// Завершён
        /// </summary>
        [EnumMember(Value = "Success")]
        [MapValue("Success")]
        Success = 2,

        /// <summary>
        /// Отклонен
        /// </summary>
        [EnumMember(Value = "Reject")]
        [MapValue("Reject")]
        Reject = 3
    }

    /// <summary>
    /// Статус результата проверки нарушения (Принят/Отклонен)
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RuleStatisticsStatus
    {
        /// <summary>
        /// Отклонен
        /// </summary>
        [EnumMember(Value = "Rejected")]
        [MapValue("Rejected")]
        Rejected = 0,

        /// <summary>
        /// Принят
        /// </summary>
        [EnumMember(Value = "Accepted")]
        [MapValue("Accepted")]
        Accepted = 1
    }

    /// <summary>
    /// Состояние правил проверки на нарушения
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RuleStatus
    {
        /// <summary>
        /// Не используется
        /// </summary>
        [EnumMember(Value = "UnUsed")]
        [MapValue("UnUsed")]
        UnUsed = 0,

        /// <summary>
        /// Активен
        /// </summary>
        [EnumMember(Value = "Active")]
        [MapValue("Active")]
        Active = 1,
        /// <summary>
        /// В архиве
        /// </summary>
        [EnumMember(Value = "InActive")]
        [MapValue("InActive")]
        InActive = 2,
        /// <summary>
        /// Архив
        /// </summary>
        [EnumMember(Value = "Archived")]
        [MapValue("Archived")]
        Archived = 3,
    }

    /// <summary>
    /// Состояние источника объектов
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum SourceStatus
    {
        /// <summary>
        /// Не используется
        /// </summary>
        [EnumMember(Value = "UnUsed")]
        [MapValue("UnUsed")]
        UnUsed = 0,

        /// <summary>
        /// Активен
        /// </summary>
        [EnumMember(Value = "Active")]
        [MapValue("Active")]
        Active = 1,
        /// <summary>
        /// В архиве
        /// </summary>
        [EnumMember(Value = "InActive")]
        [MapValue("InActive")]
        InActive = 2,
        /// <summary>
        /// Архив
        /// </summary>
        [EnumMember(Value = "Archived")]
        [MapValue("Archived")]
        Archived = 3
    }

    /// <summary>
    /// Типы источников
    /// </summary>
    public enum SourceType
    {
        /// <summary>
        /// Стандартный
        /// </summary>
        Standart = 0,
        /// <summary>
        /// Расширенный
        /// </summary>
        Extended = 1
    }

    /// <summary>
    /// Состояние конфигурации правил
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum RuleConfigStatus
    {
        /// <summary>
        /// Не используется 
        /// </summary>
        [EnumMember(Value = "UnUsed")]
        [MapValue("UnUsed")]
        UnUsed = 0,

        /// <summary>
        /// Активен
        /// </summary>
        [EnumMember(Value = "Active")]
        [MapValue("Active")]
        Active = 1,
        /// <summary>
        /// В архиве
        /// </summary>
        [EnumMember(Value = "InActive")]
        [MapValue("InActive")]
        InActive = 2,
        /// <summary>
        /// Архив
        /// </summary>
        [EnumMember(Value = "Archived")]
        [MapValue("Archived")]
        Archived = 3,
    }

}
