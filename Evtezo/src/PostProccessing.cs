/*
 * Ensures each document of the analysed source has exactly one attribute for every type in the
 * Attributes list, then runs the base post-processing. For each document, missing types get a
 * blank placeholder, and the attribute list is then rebuilt to keep only the first attribute of
 * each type, compared case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LinqToDB.Data;
using MILENEX.Data;
using Version1;

namespace Evtezo
{
    public class PostProccessing : Evretix.PostProccessing
    {
        public override void AfterExecute(DataConnection d, Instance instance, SourceOfAnalysisProxy sofaProxy, List<string> exclude)
        {
            foreach (var doc in sofaProxy.Documents)
            {
                List<EntityProxy> newAttributes = new List<EntityProxy>();
                // A placeholder is added only when no attribute of that type exists, so existing
                // values are never replaced; placeholders have an empty Spelling and a Guid.Empty
                // ID.
                foreach (var attrName in Attributes)
                    if (doc.Attributes.Count(c => c.Typ.ToLower() == attrName.ToLower()) == 0)
                        doc.Attributes.Add(new EntityProxy { Name = attrName, Typ = attrName, Spelling = "", ID = Guid.Empty });
                // Keeps the first attribute of each type in existing order; for example, two "ИНН"
                // entries leave only the earlier one, and appended placeholders never displace
                // existing entries.
                foreach (var a in doc.Attributes)
                    if (newAttributes.Where(c => c.Typ.ToLower() == a.Typ.ToLower()).Count() == 0)
                        newAttributes.Add(a);
                doc.Attributes = newAttributes;
            }
            // The base processing runs last, so it sees the completed, deduplicated lists.
            base.AfterExecute(d, instance, sofaProxy, exclude);
        }

        /// <summary>
        /// Settable list of required attribute types; matching against Typ ignores case.
        /// </summary>
        public string[] Attributes { get; set; } = {
            "Полное наименование организации",
            "Сокращенное наименование организации",
            "Организационно-правовая форма",
            "Адрес",
            "Телефон организации",
            "Факс организации",
            "E-mail организации",
            "ОГРН",
            "ОКПО",
            "Стоимость",
            "Итого с НДС",
            "Итого без НДС",
            "Сумма НДС",
            "Ставка НДС",
            "ИНН",
            "КПП",
            "Номер КП",
            "Срок оказания услуг",
            "Условие оплаты(строка)",
            "Дата отправки КП",
            "Автор ТКП",
            "Конт. E-mail",
            "Конт. Телефон",
            "Руководитель исполнителя",
            "Должность",
            "Валюта",
            "% оплаты от общей суммы платежа",
            "Тип оплаты",
            "Срок оплаты",
            "Условие оплаты",
            "Вид срока",
        };     
    }
}
