using System;
using System.Collections.Generic;
using System.Text;
using Dratalix.Ner;
using Dratalix.Npa.Doc;
using Dratalix.Npa.Helpers;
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
        /// Выделить правовые предложения документа: по предложению на каждое предложение текста
        /// (DocSentence), с элементом структуры, в котором оно стоит
        /// </summary>
        public void CreateLawSents(LawCorrector corr)
        {
            LawSents = new List<LawSentence>();
            List<DocSentence> sents = DocSentence.Create(this);
            if (sents == null)
                return;
            foreach (DocSentence s in sents)
            {
                LawSentence ls = new LawSentence() { Text = s.Text };
                if (s.Uni != null)
                {
                    ls.BeginChar = s.Uni.BeginChar;
                    ls.EndChar = s.Uni.EndChar;
                }
                if (s.Part != null)
                {
                    ls.PartId = s.Part.ExtAnchor;
                    ls.PartSpelling = s.Part.ToRusString(true, 10);
                }
                if (m_Dcr.Doc != null)
                {
                    ls.DocSpelling = m_Dcr.Doc.ToString(true);
                    ls.DocType = m_Dcr.Doc.Typ;
                }
                ls.Process(corr);
                LawSents.Add(ls);
            }
        }

        static Processor m_KeywordProc;

        /// <summary>
        /// Выделить правовые термины документа: ключевые слова его текста с числом вхождений
        /// </summary>
        public void CreateLawTermins()
        {
            LawTermins = new List<LawTermin>();
            if (m_Dcr.Doc == null || string.IsNullOrEmpty(m_Dcr.Doc.Text))
                return;
            if (m_KeywordProc == null)
                m_KeywordProc = ProcessorService.CreateSpecificProcessor("KEYWORD");
            AnalysisResult ar = m_KeywordProc.Process(new SourceOfAnalysis(m_Dcr.Doc.Text), null, null);
            foreach (Referent r in ar.Entities)
            {
                Ner.Keyword.KeywordReferent kw = r as Ner.Keyword.KeywordReferent;
                if (kw == null || kw.Typ != Ner.Keyword.KeywordType.Undefined)
                    continue;
                string val = kw.GetStringValue("VALUE");
                if (val == null)
                    continue;
                LawTermin te = LawTermins.Find(x => x.Spelling == val);
                if (te == null)
                    LawTermins.Add(te = new LawTermin() { Spelling = val, DocCount = 1 });
                te.TotalCount += r.Occurrence.Count;
                te.CurDocCount = te.TotalCount;
            }
        }

        /// <summary>
        /// Три блока (Int32 длина, -1 для отсутствующего, затем байты): документ
        /// (DocumentEx.SerializeToBin с результатом создания), правовые предложения
        /// (LawSentence.SerializeBin), правовые термины (XML LawTerminSearchData в UTF-8)
        /// </summary>
        public byte[] Serialize()
        {
            List<byte> res = new List<byte>();
            _add(res, m_Dcr.Doc == null ? null : m_Dcr.Doc.SerializeToBin(m_Dcr, true));
            _add(res, LawSents == null ? null : LawSentence.SerializeBin(LawSents));
            _add(res, LawTermins == null ? null : Encoding.UTF8.GetBytes(new LawTerminSearchData() { Termins = LawTermins }.Serialize(false)));
            return res.ToArray();
        }

        static void _add(List<byte> res, byte[] dat)
        {
            res.AddRange(BitConverter.GetBytes(dat == null ? -1 : dat.Length));
            if (dat != null)
                res.AddRange(dat);
        }
    }
}
