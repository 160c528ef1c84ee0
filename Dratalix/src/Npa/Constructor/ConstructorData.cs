/*
 * Holds one parsed document and the sorted list of changes a user builds against it, and maps
 * positions between the plain text and the edited document. TestCreateChange checks a selection
 * and change type against earlier changes and returns a message when they conflict. CreateChange
 * then adds the change and keeps the list sorted, and for words changes it implants a Unitext
 * container. Most paths that add or remove position-shifting changes rebuild the txt2doc map,
 * which the two position converters also build lazily on first use. Serialize and Deserialize pack
 * the document binary and the changes, written as XML, into one blob with a "CD" header.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Dratalix.Npa.Constructor;
using Dratalix.Npa.Doc;
using Dratalix.Unitext;

namespace Dratalix.Npa.Constructor
{
    /// <summary>
    /// Внутреннее представление документа
    /// </summary>
    public class ConstructorData : IComparable<ConstructorData>
    {
        public string ErrMessage;

        /// <summary>
        /// Leaves the document null; Deserialize fills it in later.
        /// </summary>
        public ConstructorData()
        {
        }

        /// <summary>
        /// Attaches a GenHtml bound to this instance as the Unitext document's default HTML
        /// parameter, when there is a Unitext document. With temp set, words changes created later
        /// don't implant Unitext containers.
        /// </summary>
        public ConstructorData(DocumentEx doc, bool temp = false)
        {
            m_Doc = doc;
            if(doc.UDoc != null)
                doc.UDoc.DefaultGetHtmlParam = new Internal.GenHtml(this);
            m_IgnoreWordsChangesUnitext = temp;
        }

        public DocPart Struct { get { return m_Doc.Structure; } }

        public UnitextDocument UniDoc { get { return m_Doc.UDoc; } }

        public string PlainText { get { return m_Doc.Text; } }

        public Dratalix.Npa.Doc.Document Doc { get { return m_Doc; } }

        /// <summary>
        /// Returns null when there is no document or structure; otherwise the lookup is left to the
        /// structure's FindByExtAnchor.
        /// </summary>
        public Dratalix.Npa.Doc.DocPart FindDocPartByExtAnchor(string extAnchor)
        {
            if (m_Doc == null || m_Doc.Structure == null) return null;
            return m_Doc.Structure.FindByExtAnchor(extAnchor);
        }
            
        /// <summary>
        /// Получить изменения в документе (отсортированные по порядку)
        /// </summary>
        public IEnumerable<ChangeBase> Changes { get { return m_Changes; } }

        /// <summary>
        /// Получить изменения, раскрывая сложносоставные
        /// (возможны проблемы - так как порядок элементов изменяется !)
        /// </summary>
        public IEnumerable<ChangeBase> ChangesEx
        {
            get
            {
                // Each ChangeReplaceWords is replaced by its sub-changes, which are then re-sorted
                // together with the other changes. A sub-change can therefore land away from its
                // parent's place in the list.
                List<ChangeBase> res = new List<ChangeBase>();
                foreach (ChangeBase ch in m_Changes)
                {
                    if (ch is ChangeReplaceWords)
                    {
                        foreach (ChangeNewEditionWords cc in (ch as ChangeReplaceWords).SubChanges)
                            res.Add(cc);
                    }
                    else
                        res.Add(ch);
                }
                // Sort relies on ChangeBase's own ordering, the same one m_Changes is kept in.
                res.Sort();
                return res;
            }
        }

        /// <summary>
        /// Количество изменений в документе.
        /// </summary>
        public int ChangesCount
        {
            get
            {
                return m_Changes.Count;
            }
        }

        /// <summary>
        /// Removes cou changes starting at index i0, going from the last one back so earlier
        /// indices stay valid while DelChange shrinks the list. Each removal may rebuild the
        /// position map.
        /// </summary>
        internal void _removeChanges(int i0, int cou)
        {
            for (int i = i0 + cou - 1; i >= i0; i--)
                DelChange(m_Changes[i]);
        }

        public override string ToString()
        {
            // Shows "?" when no document is attached.
            return string.Format("{0}: {1} changes", (this.Doc == null ? "?" : this.Doc.ToString(true)), ChangesCount);
        }

        // пересчитать табличку txt2doc
        void _updateTxt2doc()
        {
            // Resets txt2doc to identity, then for each change that adds text shifts every text
            // position after the change's end by its AddLen, so txt2doc[i] is where text char i
            // lands in the edited document. Example: a text of 20 chars with one append of 5 chars
            // ending at char 9 gives txt2doc[0..9] = 0..9 and txt2doc[10..19] = 15..24. The array
            // is allocated only on the first call; without plain text nothing is built.
            if (PlainText == null) return;
            if (txt2doc == null)
                txt2doc = new int[PlainText.Length];
            for (int i = 0; i < txt2doc.Length; i++)
                txt2doc[i] = i;
            foreach (ChangeBase ch in Changes)
            {
                if (ch.AddLen > 0)
                {
                    int d = ch.AddLen;
                    // The shift starts after the target part's end, or after the words range for a
                    // words change.
                    int pos0 = ch.Target.EndChar;
                    if (ch is ChangeWordsBase) pos0 = (ch as ChangeWordsBase).EndChar;
                    for (int j = pos0 + 1; j < txt2doc.Length; j++)
                        txt2doc[j] += d;
                }
                else if (ch is ChangeReplaceWords)
                {
                    // A ChangeReplaceWords without its own AddLen contributes through each of its
                    // sub-changes, shifting positions after each sub-change's EndChar.
                    foreach (ChangeNewEditionWords cc in (ch as ChangeReplaceWords).SubChanges)
                    {
                        if (cc.AddLen > 0)
                        {
                            int d = cc.AddLen;
                            int pos0 = cc.Target.EndChar;
                            if (cc != null) pos0 = cc.EndChar;
                            for (int j = pos0 + 1; j < txt2doc.Length; j++)
                                txt2doc[j] += d;
                        }
                    }
                }
            }
        }

        // таблица соответствий позиций в документе и в тексте
        int[] txt2doc = null;

        /// <summary>
        /// Перевести позицию в тексте в позицию в документе
        /// </summary>
        /// <param name="pos">позиция в тексте</param>
        /// <returns>позиция в документе</returns>
        public int ConvertTextPosToDocPos(int pos)
        {
            // The map is built on first use.
            if (txt2doc == null)
                _updateTxt2doc();
            // Positions outside the text come back unchanged.
            if (pos >= 0 && pos < txt2doc.Length)
                return txt2doc[pos];
            return pos;
        }

        /// <summary>
        /// Перевести позицию в документе в позицию в тексте
        /// </summary>
        /// <param name="pos">позиция в документе</param>
        /// <returns>позиция в тексте</returns>
        public int ConvertDocPosToTextPos(int pos)
        {
            if (txt2doc == null)
                _updateTxt2doc();
            // Linear scan: a document position that falls inside inserted text maps back to the
            // text char before the insertion. With the map above, document positions 10..14 map to
            // text position 9, and 15 maps to 10. Positions past the last entry map to the last
            // text index.
            for (int i = 0; i < txt2doc.Length - 1; i++)
            {
                if (pos == txt2doc[i])
                    return i;
                if (pos > txt2doc[i] && pos < txt2doc[i + 1])
                    return i;
            }
            return txt2doc.Length - 1;
        }

        /// <summary>
        /// Rebuilds the position map from the current changes.
        /// </summary>
        public void FixEditing()
        {
            _updateTxt2doc();
        }

        public void DelChange(ChangeBase ch)
        {
            // Changes not in the list are ignored, and BeforeRemoving runs before the change
            // leaves the list.
            if (!m_Changes.Contains(ch)) return;
            ch.BeforeRemoving();
            m_Changes.Remove(ch);
            // Only changes that add text, or that replace words through sub-changes, move
            // positions, so only they need a rebuild.
            if (ch.AddLen > 0 || ch is ChangeReplaceWords)
                _updateTxt2doc();
        }

        public void DelAllChanges()
        {
            // Each change gets BeforeRemoving before the list is cleared and the map is reset to
            // identity.
            foreach (ChangeBase ch in m_Changes)
            {
                ch.BeforeRemoving();
            }
            m_Changes.Clear();
            _updateTxt2doc();
        }

        public void DelChanges(DocPart dp)
        {
            // With null, the whole list is cleared.
            if (dp == null)
            {
                m_Changes.Clear();
                _updateTxt2doc();
            }
            else
            {
                // Drops the part's edited text as well. It then removes only the changes aimed at
                // this exact part, going backwards so RemoveAt keeps indices valid; changes on its
                // children stay.
                if (dp.EditedText != null)
                    dp.EditedText = null;
                for (int i = m_Changes.Count - 1; i >= 0; i--)
                {
                    if (m_Changes[i].Target == dp)
                    {
                        m_Changes[i].BeforeRemoving();
                        m_Changes.RemoveAt(i);
                    }
                }
                _updateTxt2doc();
            }
        }

        /// <summary>
        /// Narrows the inclusive range [begin, end] inward past whitespace on both sides. Returns
        /// false when the range shrinks to a single whitespace char or end lies past the text.
        /// Example: for "a  b" with begin 1 and end 2, begin moves to 2, the end loop does not run,
        /// and char 2 is a space, so the result is false.
        /// </summary>
        private bool _correct(ref int begin, ref int end)
        {
            for (; begin < end; begin++)
            {
                if (!char.IsWhiteSpace(PlainText[begin]))
                    break;
            }
            for (; end > begin; end--)
            {
                if (!char.IsWhiteSpace(PlainText[end]))
                    break;
            }
            if (begin >= end)
            {
                if (end >= PlainText.Length || char.IsWhiteSpace(PlainText[end])) 
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when par is a proper ancestor of child, found by walking child's Parent chain; a
        /// part is not its own parent.
        /// </summary>
        static bool _isParent(DocPart par, DocPart child)
        {
            for (DocPart p = child.Parent; p != null; p = p.Parent)
            {
                if (p == par) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null when a change of type typ may be made on sel, otherwise a Russian message
        /// for the user. The first chain checks the selection's shape for the type; the loop then
        /// finds the first existing change that conflicts and reports it.
        /// </summary>
        public string TestCreateChange(Selection sel, ChangeTyp typ)
        {
            if (sel == null) return "Отсутствует выделение в тексте";
            if (sel.Part == null) return "Выделение в тексте некорректно";
            // RemoveWords and NewEditionWords need a partial, non-empty selection. RemoveFragment,
            // NewEditionFragment, AppendFragments and ReplaceWords need the whole part, and a
            // part's name can't be removed.
            if (typ == ChangeTyp.RemoveFragment)
            {
                if (sel.IsWhole)
                {
                    if (sel.Part.Typ == DocPartTyp.Name) return "Заголовок нельзя удалять";
                }
                else return "Фрагмент не выделен";
            }
            else if (typ == ChangeTyp.RemoveWords)
            {
                if (sel.IsWhole) return "Весь фрагмент может утратить силу";
                if (sel.BeginChar == sel.EndChar) return "Не выделен участок";
            }
            else if (typ == ChangeTyp.NewEditionFragment)
            {
                if (sel.IsWhole) { }
                else return "Фрагмент не выделен";
            }
            else if (typ == ChangeTyp.NewEditionWords)
            {
                if (sel.IsWhole) return "Весь фрагмент нельза заменить, но можно изложить в новой редакции";
                if (sel.BeginChar == sel.EndChar) return "Не выделен участок";
            }
            else if (typ == ChangeTyp.AppendWords || typ == ChangeTyp.InsertFootnote) { }
            else if (typ == ChangeTyp.AppendFragments)
            {
                if (!sel.IsWhole) return "Добавлять фрагменты можно только ко фрагменту";
                if (sel.Part.Parent == null || sel.Part.Typ == DocPartTyp.Name || sel.Part.Typ == DocPartTyp.Document || sel.Part.Typ == DocPartTyp.Preamble) return "К данному фрагменту добавление невозможно";
            }
            else if (typ == ChangeTyp.ReplaceWords)
            {
                if (!sel.IsWhole) return "Заменять можно только в фрагменте целиком";
                // ReplaceWords on a whole part is allowed without looking at other changes.
                return null;
            }
            // A new wording of a whole fragment skips changes on that same part, because
            // CreateChange drops every change on that part before adding it.
            StringBuilder tmp = new StringBuilder();

            foreach (ChangeBase ch in Changes)
            {
                // For removals, new fragment wording and appended words, a conflict is any of
                // three cases: a whole-part selection whose part or a descendant already has a
                // change; an ancestor of the part that is already removed or newly worded; or
                // overlapping word ranges on the same part. Appended fragments on the same part
                // never conflict.
                if (typ == ChangeTyp.RemoveWords || typ == ChangeTyp.RemoveFragment || typ == ChangeTyp.NewEditionFragment || typ == ChangeTyp.AppendWords)
                {
                    if (ch.Target == sel.Part && ch.Typ == ChangeTyp.AppendFragments) continue;
                    if (typ == ChangeTyp.NewEditionFragment && ch.Target == sel.Part) continue;
                    if ((sel.IsWhole && ((ch.Target == sel.Part) || _isParent(sel.Part, ch.Target)))
                        || (_isParent(ch.Target, sel.Part) && (ch.Typ == ChangeTyp.RemoveFragment || ch.Typ == ChangeTyp.NewEditionFragment))
                        || (ch.Target == sel.Part && !sel.IsWhole && _intersects(sel, ch)))
                    {
                        // The verb is "exclude" for removals and "edit" otherwise. Whole parts are
                        // named in the accusative case, and words inside a part in the
                        // prepositional case.
                        tmp.AppendFormat("Не могу {0} ", (typ == ChangeTyp.RemoveWords || typ == ChangeTyp.RemoveFragment) ? "исключить" : "редактировать");
                        if (sel.IsWhole) Internal.GenHelper.OutPart(tmp, sel.Part, sel.Part.Parent, Morph.MorphCase.Accusative);
                        else
                        {
                            tmp.Append("слова в ");
                            Internal.GenHelper.OutPart(tmp, sel.Part, sel.Part.Parent, Morph.MorphCase.Prepositional);
                        }
                    }
                    else
                        continue;
                }
                else if (typ == ChangeTyp.AppendFragments)
                {
                    // Appending fragments conflicts with earlier appended fragments on the same
                    // part, or with a removed or newly worded ancestor.
                    if (ch.Target == sel.Part && ch.Typ == ChangeTyp.AppendFragments) { }
                    else if (_isParent(ch.Target, sel.Part) && (ch.Typ == ChangeTyp.RemoveFragment || ch.Typ == ChangeTyp.NewEditionFragment)) { }
                    else
                        continue;
                    tmp.Append("Не могу дополнить фрагментами ");
                    Internal.GenHelper.OutPart(tmp, sel.Part, sel.Part.Parent, Morph.MorphCase.Accusative);
                }
                else if (typ == ChangeTyp.ReplaceWords && sel.IsWhole)
                {
                    if (ch.Typ == ChangeTyp.ReplaceWords) continue;
                    if ((ch.Target == sel.Part || _isParent(ch.Target, sel.Part)) && (ch.Typ == ChangeTyp.NewEditionFragment || ch.Typ == ChangeTyp.RemoveFragment || ch.Typ == ChangeTyp.RemoveWords)) { }
                    else
                        continue;
                    tmp.Append("Не могу заменить слова в ");
                    Internal.GenHelper.OutPart(tmp, sel.Part, sel.Part.Parent, Morph.MorphCase.Prepositional);
                }
                else
                    continue;
                // The message names the conflicting change and is cut to 300 chars plus "..." when
                // longer.
                tmp.AppendFormat(" из-за изменения: \r\n{0}", ch.ToString());
                if (tmp.Length > 300)
                {
                    tmp.Length = 300;
                    tmp.Append("...");
                }
                return tmp.ToString();
            }
            return null;
        }

        /// <summary>
        /// Both ranges are treated as closed, so touching ends count: a selection 5..8 and a words
        /// change 8..12 intersect. A change that isn't a words change spans its whole target part.
        /// </summary>
        static bool _intersects(Selection sel, ChangeBase ch)
        {
            int pos0 = ch.Target.BeginChar;
            int pos1 = ch.Target.EndChar;
            if (ch is ChangeWordsBase)
            {
                pos0 = (ch as ChangeWordsBase).BeginChar;
                pos1 = (ch as ChangeWordsBase).EndChar;
            }
            if (pos0 > sel.EndChar) return false;
            if (sel.BeginChar > pos1) return false;
            return true;
        }

        /// <summary>
        /// Edited text wins over the part's text extracted from the plain text, and a null part
        /// gives null.
        /// </summary>
        public string GetEditingText(DocPart dp)
        {
            if (dp == null) return null;
            if (dp.EditedText != null) return dp.EditedText;
            return dp.ExtractText(PlainText, "\r\n\r\n");
        }

        /// <summary>
        /// Проверить возможность создания новой редакции 
        /// из микроизменений в рамках заданного фрагмента документа.
        /// Возвращает список созданных изменений или null (если нельзя)
        /// </summary>
        /// <param name="sel">выделенный фрагмент документа</param>
        /// <param name="newText">новый текст фрагмента</param>
        public List<ChangeBase> TestCreateNewEditionByMicroChanges(Selection sel, string newText)
        {
            // Only a whole selection qualifies, and its children, if any, may only be names,
            // footnotes or indents.
            if (!sel.IsWhole || sel.Part == null) return null;
            if (sel.Part.Children.Count > 0)
            {
                foreach (DocPart ch in sel.Part.Children)
                {
                    if (ch.Typ == DocPartTyp.Name || ch.Typ == DocPartTyp.Footnote || ch.Typ == DocPartTyp.Indention) { }
                    else return null;
                }
            }
            // The flag stops CreateChange from implanting Unitext containers while the diff helper
            // builds the changes. It is set back to false afterwards.
            m_IgnoreWordsChangesUnitext = true;
            List<ChangeBase> res = Internal.DiffChangesHelper.CreateMicroChanges(this, sel.Part, newText);
            m_IgnoreWordsChangesUnitext = false;
            if (res == null || res.Count == 0) return null;
            // A result that is just one whole-fragment new wording counts as no micro changes.
            if (res.Count == 1 && res[0] is ChangeNewEditionFragment) 
                return null;
            return res;
        }

        /// <summary>
        /// Создать новую редакцию фрагмента, пытаясь создать 
        /// микроизменения (они создаются "автоматически")
        /// </summary>
        /// <param name="sel">выделенный фрагмент документа</param>
        /// <param name="newText">новый текст фрагмента</param>
        public bool CreateNewEditionByMicroChanges(Selection sel, string newText)
        {
            // Reuses the test. On success the part's earlier changes and edited text are dropped,
            // the new text is stored when it is not empty, and the micro changes are added.
            List<ChangeBase> chs = TestCreateNewEditionByMicroChanges(sel, newText);
            if (chs == null) return false;
            DelChanges(sel.Part);
            if (!string.IsNullOrEmpty(newText)) 
                sel.Part.EditedText = newText;
            foreach (ChangeBase ch in chs)
            {
                m_Changes.Add(ch);
                // Words changes get their Unitext containers here, since they were built with
                // implanting turned off. Changes without a UnitextId are skipped.
                if (m_IgnoreWordsChangesUnitext || ch.UnitextId == null) { }
                else if (ch.Typ == ChangeTyp.RemoveWords || ch.Typ == ChangeTyp.AppendWords || ch.Typ == ChangeTyp.NewEditionWords)
                {
                    UnitextContainer uc = new UnitextContainer() { BeginChar = ch.BeginChar, EndChar = ch.EndChar, Id = ch.UnitextId };
                    UniDoc.Implantate(uc, PlainText, null);
                }
            }
            // One sort and one map rebuild follow all the additions.
            m_Changes.Sort();
            _updateTxt2doc();
            return true;
        }

        /// <summary>
        /// Создать изменение в документе
        /// </summary>
        public ChangeBase CreateChange(Selection sel, ChangeTyp typ, string text = null)
        {
            // Each type checks its selection shape and returns null when it doesn't fit. The new
            // change is added and m_Changes re-sorted so it stays ordered, and types that can
            // shift positions also rebuild the map.
            if (typ == ChangeTyp.RemoveFragment)
            {
                if (!sel.IsWhole) return null;
                ChangeRemoveFragment ch = new ChangeRemoveFragment(this) { ConstrData = this, Target = sel.Part };
                m_Changes.Add(ch);
                m_Changes.Sort();
                return ch;
            }
            else if (typ == ChangeTyp.RemoveWords)
            {
                // A whole-part selection turns a words removal into a fragment removal.
                if (sel.IsWhole) return CreateChange(sel, ChangeTyp.RemoveFragment, text);
                ChangeRemoveWords ch = new ChangeRemoveWords(this) { ConstrData = this, Target = sel.Part, BeginChar = sel.BeginChar, EndChar = sel.EndChar };
                m_Changes.Add(ch);
                m_Changes.Sort();
                if (ch.UnitextId != null && !m_IgnoreWordsChangesUnitext)
                {
                    UnitextContainer uc = new UnitextContainer() { BeginChar = ch.BeginChar, EndChar = ch.EndChar, Id = ch.UnitextId };
                    UniDoc.Implantate(uc, PlainText, null);
                }
                return ch;
            }
            else if (typ == ChangeTyp.ReplaceWords)
            {
                if (!sel.IsWhole) return null;
                ChangeReplaceWords ch = new ChangeReplaceWords(this) { Target = sel.Part };
                m_Changes.Add(ch);
                m_Changes.Sort();
                return ch;
            }
            else if (typ == ChangeTyp.NewEditionFragment)
            {
                if (!sel.IsWhole) return null;
                // Earlier changes and edited text of the part are dropped first, so the new
                // wording replaces them.
                DelChanges(sel.Part);
                ChangeNewEditionFragment ch = new ChangeNewEditionFragment(this) { Target = sel.Part };
                ch.NewText = text;
                m_Changes.Add(ch);
                m_Changes.Sort();
                _updateTxt2doc();
                return ch;
            }
            else if (typ == ChangeTyp.NewEditionWords)
            {
                if (sel.IsWhole) return null;
                ChangeNewEditionWords ch = new ChangeNewEditionWords(this) { Target = sel.Part, BeginChar = sel.BeginChar, EndChar = sel.EndChar };
                ch.NewText = text;
                m_Changes.Add(ch);
                m_Changes.Sort();
                _updateTxt2doc();
                // The map is rebuilt before implanting. Implanting is skipped while
                // m_IgnoreWordsChangesUnitext is set or when the change has no UnitextId.
                if (ch.UnitextId != null && !m_IgnoreWordsChangesUnitext)
                {
                    UnitextContainer uc = new UnitextContainer() { BeginChar = ch.BeginChar, EndChar = ch.EndChar, Id = ch.UnitextId };
                    UniDoc.Implantate(uc, PlainText, null);
                }
                return ch;
            }
            else if (typ == ChangeTyp.AppendFragments)
            {
                if (!sel.IsWhole) return null;
                ChangeAppendFragments ch = new ChangeAppendFragments(this) { Target = sel.Part };
                ch.AddText = text;
                m_Changes.Add(ch);
                m_Changes.Sort();
                _updateTxt2doc();
                return ch;
            }
            else if (typ == ChangeTyp.AppendWords || typ == ChangeTyp.InsertFootnote)
            {
                if (sel.IsWhole) return null;
                // The selection is trimmed of whitespace. If it is a single position afterwards,
                // it moves back one char so the words are added after the char before it; a real
                // range must end on a non-space char past position 0.
                int pos0 = sel.BeginChar;
                int pos1 = sel.EndChar;
                _correct(ref pos0, ref pos1);
                if (pos0 == pos1)
                {
                    pos1--;
                    pos0--;
                }
                else if (pos1 < 1 || char.IsWhiteSpace(PlainText[pos1])) return null;
                ChangeAppendWords ch;
                if (typ != ChangeTyp.InsertFootnote)
                {
                    ch = new ChangeAppendWords(this);
                    ch.BeginChar = pos0;
                    ch.EndChar = pos1;
                    ch.Target = sel.Part;
                }
                else // вставка сноски
                {
                    ch = new ChangeInsertFootnote(this);
                    ch.BeginChar = pos0;
                    ch.EndChar = pos1;
                    ch.Target = sel.Part;
                }
                ch.AddText = text;
                m_Changes.Add(ch);
                m_Changes.Sort();
                _updateTxt2doc();
                // AfterText is filled only when the anchor pos1 is at least two chars before the
                // part's EndChar, or is just before EndChar and the char at EndChar is a letter or
                // digit.
                if (pos1 < sel.Part.EndChar - 1 || (pos1 + 1 == sel.Part.EndChar && char.IsLetterOrDigit(PlainText[sel.Part.EndChar])))
                {
                    string tmp;
                    if (pos0 == pos1)
                    {
                        // For a point insertion the scan walks back from the anchor and stops at
                        // the fourth whitespace met (kk counts 3, 2, 1, 0, then below zero), so
                        // the span kk1+1..pos1 holds up to four words. Reaching the part's start
                        // also ends the scan.
                        int kk = 3;
                        int kk1;
                        for (kk1 = pos1 - 1; kk1 >= sel.Part.BeginChar; kk1--)
                        {
                            if (char.IsWhiteSpace(PlainText[kk1])) 
                                if ((--kk) < 0) 
                                    break;
                        }
                        // If the span kk1+1..pos1 holds two characters or fewer, no AfterText
                        // is built.
                        if (kk1 >= pos1 - 2) tmp = null;
                        else tmp = PlainText.Substring(kk1 + 1, pos1 - kk1);
                    }
                    else
                        tmp = PlainText.Substring(pos0, pos1 + 1 - pos0);

                    // For a range, the selected text itself is used. OutWords puts tmp into the
                    // genitive case for AfterText, and a null tmp leaves AfterText unset.
                    StringBuilder ret = new StringBuilder();
                    if (tmp != null)
                    {
                        Internal.GenHelper.OutWords(ret, tmp, Morph.MorphCase.Genitive);
                        ch.AfterText = ret.ToString();
                    }
                }
                if (ch.UnitextId != null && !m_IgnoreWordsChangesUnitext)
                {
                    UnitextContainer uc = new UnitextContainer() { BeginChar = ch.BeginChar, EndChar = ch.EndChar, Id = ch.UnitextId };
                    UniDoc.Implantate(uc, PlainText, null);
                }
                return ch;
            }
            else
                return null;
        }

        /// <summary>
        /// Создать изменения путём автоматического поиска различий в документах
        /// </summary>
        /// <param name="fileName">файл с измененным документом</param>
        /// <param name="content">контент</param>
        public void CreateAutoChangedByTextDifference(string fileName, byte[] content)
        {
            // Parses the changed file through ConstructorService and diffs it against this
            // document.
            ConstructorData cdata = ConstructorService.Create(fileName, content);
            CreateAutoChangedByTextDifferenceWithCdata(cdata);
        }

        /// <summary>
        /// Создать изменения путём автоматического поиска различий в документах
        /// </summary>
        /// <param name="cdata">распарсенный измененный документ</param>
        public void CreateAutoChangedByTextDifferenceWithCdata(ConstructorData cdata)
        {
            // сначала удаляем исторически созданные автоизменения
            for (int i = m_Changes.Count - 1; i >= 0; i--)
            {
                // Going backwards keeps indices valid for RemoveAt. The map is rebuilt once, after
                // the diff helper has added its changes.
                if (m_Changes[i].IsAuto)
                    m_Changes.RemoveAt(i);
            }
            Internal.DiffChangesHelper.CreateByDiff(this, cdata.Doc as DocumentEx);
            m_Changes.Sort();
            _updateTxt2doc();
        }

        /// <summary>
        /// Пересоздать подчинённые микроизменения
        /// </summary>
        public void RefreshSubchanges(ChangeReplaceWords rw)
        {
            // Refreshing sub-changes can change how much text is added, so the map is rebuilt
            // afterwards.
            rw.RefreshSubchanges();
            _updateTxt2doc();
        }

        /// <summary>
        /// Получить разбиение всех изменений сгруппированными по абзацам
        /// </summary>
        public List<GroupOfChanges> GetGroupsOfChanges()
        {
            // Changes are hung into a GenNode tree rooted at the document structure, each with its
            // Printed flag reset first. Optimize with MergeChanges then merges them before the
            // tree is flattened into groups.
            Internal.GenNode root = new Internal.GenNode() { Part = Struct };
            foreach (ChangeBase ch in m_Changes) 
            {
                ch.Printed = false;
                Internal.GenNode.Add(root, ch);
            }
            root.Optimize(new GenParams() { MergeChanges = true });
            List<GroupOfChanges> res = new List<GroupOfChanges>();
            root.GetGroups(res);
            return res;
        }

        /// <summary>
        /// Сериализация
        /// </summary>
        public byte[] Serialize()
        {
            // Layout: 'C', 'D', a 4-byte length of the document binary, the binary, a 4-byte
            // length of the changes XML, then the UTF-8 XML. Lengths use BitConverter, so they
            // follow the machine's byte order. Example: 100 binary bytes and 40 XML bytes give
            // 2+4+100+4+40 = 150 bytes.
            byte[] bin = m_Doc.SerializeToBin();
            StringBuilder tmp = new StringBuilder();
            // The XML is written to a StringBuilder, then encoded as UTF-8 bytes.
            using (XmlWriter xml = XmlWriter.Create(tmp, new XmlWriterSettings() { Encoding = Encoding.UTF8, Indent = true }))
            {
                _serialize(xml);
            }
            byte[] doc = Encoding.UTF8.GetBytes(tmp.ToString());
            // CD xx xxxx ... yyyy ...
            using (MemoryStream mem = new MemoryStream(doc.Length + bin.Length + 10))
            {
                mem.WriteByte(Convert.ToByte('C'));
                mem.WriteByte(Convert.ToByte('D'));
                mem.Write(BitConverter.GetBytes(bin.Length), 0, 4);
                mem.Write(bin, 0, bin.Length);
                mem.Write(BitConverter.GetBytes(doc.Length), 0, 4);
                mem.Write(doc, 0, doc.Length);
                return mem.ToArray();
            }
        }

        /// <summary>
        /// When set, words changes don't implant Unitext containers into UniDoc. It is set by the
        /// temp constructor argument and around the micro-change diff.
        /// </summary>
        private bool m_IgnoreWordsChangesUnitext;

        /// <summary>
        /// Writes every change as a Change element inside a Data root, in list order.
        /// </summary>
        void _serialize(XmlWriter xml, string tagName = null)
        {
            xml.WriteStartElement(tagName ?? "Data");
            foreach (ChangeBase ch in m_Changes)
                ch.Serialize(xml, "Change");
            xml.WriteEndElement();
        }

        /// <summary>
        /// Десериализация
        /// </summary>
        /// <param name="dat"></param>
        public void Deserialize(byte[] dat)
        {
            // Mirror of Serialize. 10 bytes is the smallest valid blob: the two header letters and
            // two 4-byte lengths. Each length is range-checked against the bytes left before
            // copying, and any mismatch throws "Bad data".
            if (dat.Length < 10 || dat[0] != Convert.ToByte('C') || dat[1] != Convert.ToByte('D'))
                throw new Exception("Bad data");
            int len = BitConverter.ToInt32(dat, 2);
            int offs = 2;
            if (len < 0 || len > dat.Length - 10)
                throw new Exception("Bad data");
            byte[] tmp = new byte[len];
            for (int i = 0; i < len; i++)
                tmp[i] = dat[6 + i];
            // Replaces the document with one rebuilt from the binary, so this works on an instance
            // made with the parameterless constructor.
            m_Doc = new DocumentEx();
            m_Doc.DeseralizeBin(tmp);
            offs = 6 + len;
            len = BitConverter.ToInt32(dat, offs);
            offs += 4;
            if (len < 0 || len > dat.Length - offs)
                throw new Exception("Bad data");
            string tmp1 = Encoding.UTF8.GetString(dat, offs, len);
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(tmp1);
            _deserialize(xml.DocumentElement);
            // Re-attaches the GenHtml hook as the constructor does, now for the rebuilt document.
            if (m_Doc.UDoc != null)
                m_Doc.UDoc.DefaultGetHtmlParam = new Internal.GenHtml(this);
        }
        void _deserialize(XmlNode xml)
        {
            // Only Change elements are read, and changes that CreateFromXml returns as null are
            // skipped. They are added to the current list in stored order, and the map is rebuilt
            // at the end.
            foreach (XmlNode xml0 in xml.ChildNodes)
            {
                if (xml0.LocalName == "Change")
                {
                    ChangeBase ch = ChangeBase.CreateFromXml(xml0, this);
                    if (ch != null)
                        m_Changes.Add(ch);
                }
            }
            _updateTxt2doc();            
        }

        /// <summary>
        /// Orders by document; when either side has no document, the two count as equal.
        /// </summary>
        public int CompareTo(ConstructorData other)
        {
            if (this.Doc != null && other.Doc != null)
                return this.Doc.CompareTo(other.Doc);
            return 0;
        }

        /// <summary>
        /// The add paths in this class sort the list after adding, except deserialization, which
        /// keeps the stored order.
        /// </summary>
        List<ChangeBase> m_Changes = new List<ChangeBase>();
        /// <summary>
        /// The parsed document; it is null until Deserialize for instances made with the
        /// parameterless constructor.
        /// </summary>
        DocumentEx m_Doc;
    }
}
