using System;
using System.Collections.Generic;
using Dratalix.Npa.Doc;
using Dratalix.Npa.LawTermins;
using Dratalix.Npa.LawUnits;

namespace Dratalix.Npa.Documentory
{
    /// <summary>
    /// Документ, передаваемый в хранилище для загрузки
    /// </summary>
    public class LoadingDocument
    {
        /// <summary>
        /// Результат создания документа
        /// </summary>
        public DocCreateResult m_Dcr;
        /// <summary>
        /// Правовые предложения (null - ещё не выделены)
        /// </summary>
        public List<LawSentence> LawSents;
        /// <summary>
        /// Правовые термины (null - ещё не выделены)
        /// </summary>
        public List<LawTermin> LawTermins;

        /// <summary>
        /// Выделить правовые предложения документа
        /// </summary>
        public void CreateLawSents(LawCorrector corr)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Выделить правовые термины документа
        /// </summary>
        public void CreateLawTermins()
        {
            throw new NotImplementedException();
        }

        public byte[] Serialize()
        {
            throw new NotImplementedException();
        }
    }
}
