/*
 * Marks pending changes in the HTML of a structured text: removed text is struck through in red,
 * replaced and added text is shown in green, each with the printed change as its title. CallBefore
 * writes opening markup for an item and stores the closing or appended markup for it in
 * m_AfterOut; CallAfter later writes and drops that stored markup, so the two have to be called in
 * pairs for the same item. m_OutChanges keeps a change from being rendered twice and is cleared
 * when a document item ends.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

using Dratalix.Unitext;
using Dratalix.Util;
using Dratalix.Npa.Doc;

namespace Dratalix.Npa.Constructor.Internal
{
    class GenHtml : GetHtmlParam
    {
        public GenHtml(ConstructorData cdata)
        {
            m_Data = cdata;
        }

        /// <summary>
        /// Source of the changes matched against each item.
        /// </summary>
        ConstructorData m_Data;

        /// <summary>
        /// Markup to write after an item's content, one entry per item.
        /// </summary>
        Dictionary<UnitextItem, string> m_AfterOut = new Dictionary<UnitextItem, string>();
        /// <summary>
        /// Changes already rendered in the current document pass.
        /// </summary>
        List<ChangeBase> m_OutChanges = new List<ChangeBase>();

        /// <summary>
        /// A later call for the same item replaces the stored text instead of adding to it.
        /// </summary>
        void _add(UnitextItem it, string str)
        {
            if (!m_AfterOut.ContainsKey(it))
                m_AfterOut.Add(it, str);
            else
                m_AfterOut[it] = str;
        }
        /// <summary>
        /// Matches changes by the item's Id and renders only the first one not yet rendered; every
        /// path returns true.
        /// </summary>
        public override bool CallBefore(UnitextItem it, StringBuilder res)
        {
            // Footnotes that carry a block id get no change markup.
            if (it is UnitextFootnote)
            {
                if ((it as UnitextFootnote).DocBlockId != null)
                    return true;
            }
            StringBuilder tmp = new StringBuilder();
            StringBuilder post = new StringBuilder();
            foreach (ChangeBase ch in m_Data.Changes)
            {
                // Word replacements are matched by position further down, not by Id here.
                if (ch is ChangeReplaceWords)
                    continue;
                string id = ch.UnitextId;
                if (id != it.Id)
                    continue;
                // When a change with this Id was already rendered the method ends, so later
                // changes for the item are not looked at either.
                if (m_OutChanges.Contains(ch))
                    return true;
                m_OutChanges.Add(ch);
                // Removals open a span that stays open across the item's content and is closed by
                // the stored "</span>".
                if (ch is ChangeRemoveWords || ch is ChangeRemoveFragment)
                {
                    res.AppendFormat("\r\n<span class=\"remove{0}\" style=\"text-decoration:line-through;color:red\" title=\"", 
                        ch is ChangeRemoveWords ? "text" : "fragment");
                    ch.Print(tmp);
                    MiscHelper.CorrectHtmlValue(res, tmp.ToString(), true, false);
                    res.Append("\">");
                    _add(it, "</span>");
                    return true;
                }
                if (ch is ChangeNewEditionWords)
                {
                    res.Append("\r\n<span class=\"oldtext\" style=\"text-decoration:line-through;color:green\" title=\"");
                    ch.Print(tmp);
                    MiscHelper.CorrectHtmlValue(res, tmp.ToString(), true, false);
                    res.Append("\">");
                    // For a new wording the stored text closes the struck old span and adds a span
                    // with the new text, so both versions appear in order.
                    post.Length = 0;
                    post.Append("</span><span class=\"newtext\" style=\"color:green;font-weight:bold\" title=\"");
                    MiscHelper.CorrectHtmlValue(post, tmp.ToString(), true, false);
                    post.Append("\">");
                    MiscHelper.CorrectHtmlValue(post, (ch as ChangeNewEditionWords).NewText, false, false);
                    post.Append("</span>");
                    _add(it, post.ToString());
                    return true;
                }
                if (ch is ChangeNewEditionFragment)
                {
                    res.Append("\r\n<div class=\"oldfragment\" style=\"text-decoration:line-through;color:green\" title=\"");
                    ch.Print(tmp);
                    MiscHelper.CorrectHtmlValue(res, tmp.ToString(), true, false);
                    res.Append("\">");
                    post.Length = 0;
                    post.Append("</div>\r\n<div class=\"newfragment\" style=\"color:green;font-weight:bold\" title=\"");
                    // The new fragment's title is cut to 200 characters plus "..."; the old
                    // fragment's title, already written, keeps the full text.
                    if (tmp.Length > 200)
                    {
                        tmp.Length = 200;
                        tmp.Append("...");
                    }
                    MiscHelper.CorrectHtmlValue(post, tmp.ToString(), true, false);
                    post.Append("\">");
                    MiscHelper.CorrectHtmlValue(post, (ch as ChangeNewEditionFragment).NewText, false, false);
                    post.Append("</div>");
                    _add(it, post.ToString());
                    return true;
                }
                // Footnote text is read through ChangeAppendWords.AddText, and this test stays
                // ahead of the ChangeAppendWords one so footnotes get their own superscript
                // markup; nothing is written before the item.
                if (ch is ChangeInsertFootnote)
                {
                    ch.Print(tmp);
                    post.Append("\r\n<span class=\"insertfootnote\" style=\"color:green;font-weight:bold\" title=\"");
                    MiscHelper.CorrectHtmlValue(post, tmp.ToString(), true, false);
                    post.Append("\"><sup>Сноска: ");
                    MiscHelper.CorrectHtmlValue(post, (ch as ChangeAppendWords).AddText, false, false);
                    post.Append("</sup></span>");
                    _add(it, post.ToString());
                    return true;
                }
                if (ch is ChangeAppendWords)
                {
                    ch.Print(tmp);
                    post.Append("\r\n<span class=\"appendtext\" style=\"color:green;font-weight:bold\" title=\"");
                    MiscHelper.CorrectHtmlValue(post, tmp.ToString(), true, false);
                    post.Append("\">");
                    MiscHelper.CorrectHtmlValue(post, (ch as ChangeAppendWords).AddText, false, false);
                    post.Append("</span>");
                    _add(it, post.ToString());
                    return true;
                }
                if (ch is ChangeAppendFragments)
                {
                    ChangeAppendFragments cf = ch as ChangeAppendFragments;
                    ch.Print(tmp);
                    if (tmp.Length > 200)
                    {
                        tmp.Length = 200;
                        tmp.Append("...");
                    }
                    post.Append("\r\n<div class=\"appendfragment\" style=\"color:green;font-weight:bold\" title=\"");
                    MiscHelper.CorrectHtmlValue(post, tmp.ToString(), true, false);
                    post.Append("\">");
                    // The first added number is prefixed as "N. " unless the added text already
                    // starts with it.
                    if (cf.AddNumbers.Count > 0)
                    {
                        if (!cf.AddText.StartsWith(cf.AddNumbers[0]))
                            post.AppendFormat("{0}. ", cf.AddNumbers[0]);
                    }
                    MiscHelper.CorrectHtmlValue(post, cf.AddText, false, false);
                    post.Append("</div>");
                    _add(it, post.ToString());
                    return true;
                }
            }
            // Word replacements apply only to containers: a sub-change starting where the item
            // starts, under a replacement whose Id matches the item, gets old and new text spans
            // like a single new wording; these are not recorded in m_OutChanges.
            if (it is UnitextContainer)
            {
                foreach (ChangeBase ch in m_Data.Changes)
                {
                    if (ch is ChangeReplaceWords)
                    {
                        foreach (ChangeNewEditionWords ch1 in (ch as ChangeReplaceWords).SubChanges)
                        {
                            if (ch1.BeginChar == it.BeginChar)
                            {
                                if (ch.UnitextId != it.Id)
                                    continue;
                                res.Append("\r\n<span class=\"oldtext\" style=\"text-decoration:line-through;color:green\" title=\"");
                                ch.Print(tmp);
                                MiscHelper.CorrectHtmlValue(res, tmp.ToString(), true, false);
                                res.Append("\">");
                                post.Length = 0;
                                post.Append("</span><span class=\"newtext\" style=\"color:green;font-weight:bold\" title=\"");
                                MiscHelper.CorrectHtmlValue(post, tmp.ToString(), true, false);
                                post.Append("\">");
                                MiscHelper.CorrectHtmlValue(post, ch1.NewText, false, false);
                                post.Append("</span>");
                                _add(it, post.ToString());
                                return true;
                            }
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Writes and removes the markup stored for the item; the end of a UnitextDocument resets
        /// m_OutChanges so the next document pass renders changes again.
        /// </summary>
        public override void CallAfter(UnitextItem it, StringBuilder res)
        {
            if (m_AfterOut.ContainsKey(it))
            {
                res.Append(m_AfterOut[it]);
                m_AfterOut.Remove(it);
            }
            if (it is UnitextDocument)
                m_OutChanges.Clear();
        }
    }
}
