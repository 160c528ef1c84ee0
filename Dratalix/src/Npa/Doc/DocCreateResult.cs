/*
 * Holds the outcome of building one DocumentEx. Each Create overload and CreateFromText passes
 * this object to DocGenerator.Generate and returns its boolean result; they differ only in which
 * source is passed non-null: file name with optional bytes, a UnitextDocument, ConsultantPlus RTF
 * bytes, or plain text. Error text, timing pairs, ConsultantPlus numbering fields and the semantic
 * result are stored alongside the document. ToString folds the identifying and error fields into
 * one log line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Dratalix.Npa.Doc.Internal;
using Dratalix.Ner;

namespace Dratalix.Npa.Doc
{
    public class DocCreateResult
    {
        public bool IsFatalError;

        public static bool UseThreading = true;

        public static bool CorrectNumberPrefix = true;
        public static bool CorrectBrackets = true;
        public static bool ManageIndents = true;

        public DocumentEx Doc;

        public string ErrTag;
        public string ErrDescription;

        public string FileName;

        /// <summary>
        /// The first error is stored as it is and later ones are joined with "; ", so "a" followed
        /// by "b" gives "a; b".
        /// </summary>
        internal void AddErr(string err)
        {
            if (this.ErrDescription == null)
                this.ErrDescription = err;
            else
                this.ErrDescription = string.Format("{0}; {1}", this.ErrDescription, err);
        }

        public List<KeyValuePair<string, int>> Timing = new List<KeyValuePair<string,int>>();

        /// <summary>
        /// Удалять абзацы, которые "похоже" являются приложениями - начинаются со слова "Приложение" и имеют большие отступы
        /// </summary>
        public bool ClearNonstructuredAppendixes = true;

        public int DocumentNumber;

        public int MaxDocumentNumber;

        public bool IsConsultantPlus;

        public string ConsultantName;

        /// <summary>
        /// Семантический результат
        /// </summary>
        public AnalysisResult SemanticResult;

        public bool Create(string fileName, byte[] fileContent = null, bool ignoreStruct = false, IDocGeneratorContext context = null, bool ignoreWord6 = false)
        {
            return DocGenerator.Generate(this, context, fileName, fileContent, null, ignoreStruct, ignoreWord6, null);
        }

        public bool Create(Dratalix.Unitext.UnitextDocument doc, bool ignoreStruct = false, IDocGeneratorContext context = null)
        {
            return DocGenerator.Generate(this, context, null, null, null, ignoreStruct, false, doc);
        }

        /// <summary>
        /// The ConsultantPlus fields are filled before generation, so they are already set on the
        /// object Generate receives. DocumentNumber is one-based, so DocIndex 0 becomes 1.
        /// </summary>
        public bool Create(Dratalix.Util.ConsultantDocument consDoc, IDocGeneratorContext context = null)
        {
            this.DocumentNumber = consDoc.DocIndex + 1;
            this.FileName = consDoc.FileName;
            this.IsConsultantPlus = true;
            this.ConsultantName = consDoc.Name;
            return DocGenerator.Generate(this, context, null, consDoc.Rtf, null, false, false, null);
        }

        public bool CreateFromText(string txt, bool ignoreStruct = false, IDocGeneratorContext context = null)
        {
            return DocGenerator.Generate(this, context, null, null, txt, ignoreStruct, false, null);
        }

        /// <summary>
        /// Builds a line such as "f.rtf KN=3/10 ERR=T (d)". The KN part appears only for
        /// ConsultantPlus results, and the description only when ErrTag is set.
        /// </summary>
        public override string ToString()
        {
            StringBuilder res = new StringBuilder();
            res.Append(this.FileName ?? "");
            if (this.IsConsultantPlus)
                res.AppendFormat(" KN={0}/{1}", this.DocumentNumber, this.MaxDocumentNumber);
            if (this.ErrTag != null)
            {
                res.AppendFormat(" ERR={0}", this.ErrTag);
                if (this.ErrDescription != null)
                    res.AppendFormat(" ({0})", this.ErrDescription);
            }
            return res.ToString();
        }

        public static void OutStatInfoToLog()
        {
            DocGenerator.StatToLog();
        }

        /// <summary>
        /// A name that is null, empty or shorter than 20 characters never matches. Equal strings
        /// match at once, and only other pairs reach DocGenerator.
        /// </summary>
        public static bool CanBeEqualRequisites(string name1, string name2)
        {
            if (string.IsNullOrEmpty(name1) || name1.Length < 20)
                return false;
            if (string.IsNullOrEmpty(name2) || name2.Length < 20)
                return false;
            if (name1 == name2)
                return true;
            return DocGenerator.CanBeEqualRequisites(name1, name2);
        }
    }
}
