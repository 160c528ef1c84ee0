using System.ComponentModel;

namespace MILENEX.Rule
{
    /// <summary>
    /// Базовый класс для всех правил.
    /// </summary>
    abstract public class RuleBase
    {
        /// <summary>
        /// Анализ текста.
        /// В параметр возможно передачи процентов выполнения функции.
        /// </summary>
        public virtual void Process(ISourceOfAnalysis sofa, System.ComponentModel.ProgressChangedEventHandler progress = null)
        {
        }

        /// <summary>
        /// Возвращает тип правила. Основные типы: обычный, предобработка, постобработка.
        /// </summary>
        public virtual RuleType Typ
        {
            get
            {
                return RuleType.Common;
            }
        }

        /// <summary>
        /// Уровень анализа.
        /// </summary>
        public virtual AnalysisLevel Level
        {
            get
            {
                return AnalysisLevel.Full;
            }
        }


        /// <summary>
        /// Фабрика данного правила.
        /// </summary>
        public virtual IRuleFactory Factory
        {
            get;
        }

        /// <summary>
        /// Конфигурация правила.
        /// Специфичность конкретных правил указывается в конкретном наследнике.
        /// </summary>
        public virtual RuleConfigBase Config
        {
            get;
        }

        /// <summary>
        /// Инициализация правила.
        /// </summary>
        virtual public void Init()
        {
        }

        /// <summary>
        /// Версия правила.
        /// </summary>
        public virtual string Version
        {
            // Both Version and SDKVersion read SdkGlobal.Engine, so SdkGlobal.Engine must be set
            // before either is read or it throws.
            get { return SdkGlobal.Engine.Version; }
        }

        /// <summary>
        /// Версия SDK, в которой было построено правило.
        /// </summary>
        public virtual string SDKVersion
        {
            get { return SdkGlobal.Engine.Version; }
        }


        public override string ToString()
        {
            // Rules without a config print as "?".
            return Config == null ? "?" : Config.Title;
        }

        /// <summary>
        /// Проверяет, можно ли применять на этом документе.
        /// </summary>
        public bool CanApplyTo(IDocument doc)
        {
            // With no document, config, filter key or data map there is nothing to filter on, so
            // the rule applies.
            if (doc == null || Config == null || Config.DataFilterKey == null || doc.Datas == null)
                return true;

            // The key is configured but the document lacks it, so the rule is skipped.
            if (!doc.Datas.ContainsKey(Config.DataFilterKey))
                return false;

            // A key with an empty value means any value of that key matches.
            if (string.IsNullOrEmpty(Config.DataFilterValue))
                return true;

            if (doc.Datas[Config.DataFilterKey] == Config.DataFilterValue)
                return true;

            return false;
        }
    }
}
