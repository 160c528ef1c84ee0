/*
 * Cuts a multi-page file into several UnitextDocument objects by scoring each page boundary. The
 * static constructor prepares one shared Processor in DocPage.m_Proc with the DECREE and
 * ORGANIZATION analyzers ignored. Split loads the file and assigns each top-level content item
 * other than a page break to a DocPage. It then calls Analyze on the pages strictly in order,
 * because each call reads the previous page's LastNum and may reset its AfterCoef. Consecutive
 * pages are grouped until the previous AfterCoef plus the next BeforeCoef reaches 10, and each
 * group becomes a new document with its own page range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;

using Dratalix.Unitext;
using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Ner.Instrument.Internal;
using Dratalix.Ner.Person;
using Dratalix.Ner.Person.Internal;
using Dratalix.Ner.Decree.Internal;

namespace Dratalix.Npa.Helpers
{
    /// <summary>
    /// Разбить на отдельные документы
    /// </summary>
    public static class DocSplitter
    {
        static DocSplitter()
        {
            // Runs before DocSplitter is first used, so the processor is already set when Analyze
            // runs. Analyzers are picked out by their Name string.
            DocPage.m_Proc = ProcessorService.CreateProcessor();
            foreach (Analyzer a in DocPage.m_Proc.Analyzers)
            {
                if (a.Name == "DECREE")
                    a.IgnoreThisAnalyzer = true;
                else if (a.Name == "ORGANIZATION")
                    a.IgnoreThisAnalyzer = true;
            }
        }

        /// <summary>
        /// Попробовать разделить
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fileContent"></param>
        /// <param name="progress"></param>
        /// <returns>null - не поддерживается</returns>
        public static List<UnitextDocument> Split(string fileName, byte[] fileContent, ProgressChangedEventHandler progress = null)
        {
            // Null means the input is unsupported: the file could not be loaded, it has fewer than
            // two pages, or its content is not a container.
            UnitextDocument res = UnitextService.CreateDocument(fileName, fileContent, null);
            if (res == null)
                return null;
            if (res.Pages == null || res.Pages.Count < 2 || !(res.Content is UnitextContainer))
                return null;
            UnitextContainer cont = res.Content as UnitextContainer;
            List<DocPage> pages = new List<DocPage>();
            for (int i = 0; i < res.Pages.Count; i++)
            {
                pages.Add(new DocPage() { Page = res.Pages[i], Number = i + 1 });
                // The page's Tag points back to its DocPage, so a text layout, which knows only
                // its UnilayPage, can be mapped to the wrapper below.
                res.Pages[i].Tag = pages[pages.Count - 1];
            }
            // An item goes to the page of its first plaintext that has a layout. Items with no
            // such plaintext inherit the page of the previous item, and the earliest ones fall
            // back to page one.
            DocPage curP = pages[0];
            List<UnitextItem> lst = new List<UnitextItem>();
            for (int i = 0; i < cont.Children.Count; i++)
            {
                UnitextItem it = cont.Children[i];
                if (it is UnitextPagebreak)
                    continue;
                // One list is cleared and reused for each child's nested items.
                lst.Clear();
                it.GetAllItems(lst, 0);
                foreach (UnitextItem li in lst)
                {
                    UnitextPlaintext tt = li as UnitextPlaintext;
                    if (tt != null && tt.Layout != null && tt.Layout.Length > 0 && tt.Layout[0] != null)
                    {
                        curP = tt.Layout[0].Page.Tag as DocPage;
                        break;
                    }
                }
                curP.Items.Add(it);
            }
            for (int i = 0; i < pages.Count; i++)
            {
                // Progress is the share of pages finished before this one, so four pages report 0,
                // 25, 50 and 75.
                if (progress != null)
                    progress(null, new ProgressChangedEventArgs((i * 100) / pages.Count, null));
                pages[i].Analyze(i > 0 ? pages[i - 1] : null);
            }
            List<UnitextDocument> rrr = new List<UnitextDocument>();
            for (int i = 0; i < pages.Count; i++)
            {
                DocPage p0 = pages[i];
                int j;
                // j advances while boundaries stay weak and stops at the first one whose summed
                // weight is at least 10. Example with pages A, B, C: A.AfterCoef 0 plus
                // B.BeforeCoef 0 is 0, so B joins A; B.AfterCoef 10 plus C.BeforeCoef 0 is 10, so
                // A and B form one document.
                for (j = i + 1; j < pages.Count; j++)
                {
                    int w = (pages[j - 1].AfterCoef + pages[j].BeforeCoef);
                    if (w >= 10)
                        break;
                }
                UnitextDocument r1 = new UnitextDocument() { SourceFileName = res.SourceFileName, SourceFormat = res.SourceFormat };
                r1.Content = new UnitextContainer();
                // A single page gives "3", and a run gives a range such as "1-2" of one-based page
                // numbers.
                if (j == i + 1)
                    r1.SourceFilePages = p0.Number.ToString();
                else
                    r1.SourceFilePages = string.Format("{0}-{1}", p0.Number, pages[j - 1].Number);
                r1.Pages = new List<UnilayPage>();
                for (int k = i; k < j; k++)
                {
                    p0 = pages[k];
                    r1.Pages.Add(p0.Page);
                    (r1.Content as UnitextContainer).Children.AddRange(p0.Items);
                    (r1.Content as UnitextContainer).Children.Add(new UnitextNewline());
                }
                rrr.Add(r1);
                // The loop's own increment then moves i to j, the first page of the next group.
                i = j - 1;
            }
            return rrr;
        }

        /// <summary>
        /// Wraps one page with its assigned content items, its plain text and two scores that Split
        /// adds across each boundary. BeforeCoef grows with start-of-document cues on this page,
        /// and AfterCoef grows with closing cues at its end. Both start at 0, and the next page's
        /// Analyze may reset AfterCoef.
        /// </summary>
        class DocPage
        {
            public int Number;

            public UnilayPage Page;

            public string Text = "";

            public bool IsPageLandscape
            {
                get
                {
                    if (Page.Width > 0 && Page.Height > 0 && Page.Width > Page.Height)
                        return true;
                    return false;
                }
            }

            public List<UnitextItem> Items = new List<UnitextItem>();

            public int BeforeCoef;

            public int AfterCoef;

            /// <summary>
            /// The bottom-most numbered line among the page's last three parsed lines.
            /// </summary>
            public InstrToken1 LastNum = null;

            public static Processor m_Proc;

            public override string ToString()
            {
                return string.Format("{0}: [{1}] [{2}] {3}", Number, BeforeCoef, AfterCoef, (Text.Length > 100 ? Text.Substring(0, 100) : Text));
            }

            /// <summary>
            /// May clear prev.AfterCoef, so prev must already be analyzed. Early returns leave
            /// LastNum null and skip the remaining checks.
            /// </summary>
            public void Analyze(DocPage prev)
            {
                StringBuilder tmp = new StringBuilder();
                GetPlaintextParam gpp = new GetPlaintextParam();
                foreach (UnitextItem it in Items)
                {
                    it.GetPlaintext(tmp, gpp);
                }
                this.Text = tmp.ToString();
                // Continuing printed numbers keep the pages together. When the top number is
                // exactly one above the previous page's, for example 4 then 5, and the previous
                // page has no bottom number, prev.AfterCoef is zeroed and scoring stops.
                if (this.Page != null && this.Page.TopNumber > 1 && prev != null && prev.Page != null)
                {
                    if (prev.Page.BottomNumber == 0 && prev.Page.TopNumber == this.Page.TopNumber - 1)
                    {
                        prev.AfterCoef = 0;
                        return;
                    }
                }
                // The same continuity test for bottom numbers, for example 7 then 8.
                if (prev != null && prev.Page != null && prev.Page.BottomNumber > 0 && this.Page != null)
                {
                    if (prev.Page.BottomNumber + 1 == this.Page.BottomNumber)
                    {
                        prev.AfterCoef = 0;
                        return;
                    }
                }
                AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(this.Text));
                int su = 0;
                // A page that opens with "ПРИЛОЖЕНИЕ" and a number that ends its line, optionally
                // after a prefix accepted by MiscHelper.CheckNumberPrefix, zeroes both sides of
                // the boundary. Without such a number this branch falls through to line parsing
                // and skips the keyword scan.
                if (ar.FirstToken is TextToken && (ar.FirstToken as TextToken).Term == "ПРИЛОЖЕНИЕ")
                {
                    Token tt = MiscHelper.CheckNumberPrefix(ar.FirstToken.Next);
                    if (tt == null)
                        tt = ar.FirstToken.Next;
                    if (tt is NumberToken && tt.IsNewlineAfter)
                    {
                        if (prev != null)
                            prev.AfterCoef = 0;
                        this.BeforeCoef = 0;
                        return;
                    }
                }
                else if (ar.FirstToken is ReferentToken && ar.FirstToken.GetReferent() is Dratalix.Ner.Person.PersonReferent)
                {
                    // Only the previous page's AfterCoef can split before a page that starts with
                    // a person referent.
                    this.BeforeCoef = 0;
                    return;
                }
                else
                {
                    // Scans only tokens that begin within the first 300 characters, up to 20 line
                    // starts. su counts line-starting tokens that are not referents, and checks
                    // requiring su < 5 apply only to the first four such lines.
                    for (Token t = ar.FirstToken; t != null && t.BeginChar < 300 && su < 20; t = t.Next)
                    {
                        Referent refer = t.GetReferent();
                        if (refer != null)
                        {
                            // Each URI, address, street or phone referent adds 5, so two of them
                            // reach 10. Referent tokens never count toward su.
                            if (refer.TypeName == "URI" || refer.TypeName == "ADDRESS" || refer.TypeName == "STREET" || refer.TypeName == "PHONE")
                                this.BeforeCoef += 5;
                            continue;
                        }
                        if (!t.IsNewlineBefore)
                            continue;
                        su++;
                        if (t.IsValue("ВНОСИТЬСЯ") && t.Next != null && t.Next.IsValue("ПРАВИТЕЛЬСТВО"))
                        {
                            this.BeforeCoef += 10;
                            continue;
                        }
                        NounPhraseToken nn = NounPhraseHelper.TryParse(t);
                        if (nn == null)
                            continue;
                        // A first line of "СРАВНИТЕЛЬНЫЙ ... ТАБЛИЦА" sets BeforeCoef to exactly
                        // 10 and returns, skipping line parsing, AfterCoef and LastNum.
                        if (t == ar.FirstToken && nn.EndToken.IsValue("ТАБЛИЦА") && t.IsValue("СРАВНИТЕЛЬНЫЙ"))
                        {
                            this.BeforeCoef = 10;
                            return;
                        }
                        // These heading nouns count only when the phrase ends its line or its last
                        // word is all upper case.
                        if ((nn.EndToken.IsValue("ЗАПИСКА") || nn.EndToken.IsValue("ОБОСНОВАНИЕ") || nn.EndToken.IsValue("ПЕРЕЧЕНЬ") || nn.EndToken.IsValue("СПРАВКА") || nn.EndToken.IsValue("ПРОТОКОЛ")) && (nn.IsNewlineAfter || nn.EndToken.Chars.IsAllUpper))
                        {
                            this.BeforeCoef += 10;
                            break;
                        }
                        // Handles a one-word "ПРОЕКТ" that is not all lower case. If a decree type
                        // follows, it scores only when that type ends its line within the first
                        // four lines, and the scan stops either way. If the word stands alone on
                        // its line, it scores. Otherwise the whole rest of the page is searched
                        // for a line starting with "РАСПОРЯЖЕНИЕ" or matched by
                        // MiscHelper.TryAttachWordByLetters.
                        if (nn.EndToken == t && nn.EndToken.IsValue("ПРОЕКТ"))
                        {
                            if (!t.Chars.IsAllLower && (nn.EndToken is TextToken) && (nn.EndToken as TextToken).Term == "ПРОЕКТ")
                            {
                                DecreeToken dr = DecreeToken.TryAttach(nn.EndToken.Next, null, false);
                                if (dr != null && dr.Typ == DecreeToken.ItemType.Typ)
                                {
                                    if (dr.IsNewlineAfter && su < 5)
                                        this.BeforeCoef += 10;
                                    break;
                                }
                                else if (t.IsNewlineAfter)
                                {
                                    this.BeforeCoef += 10;
                                    break;
                                }
                                else
                                {
                                    for (Token ttt = nn.EndToken.Next; ttt != null; ttt = ttt.Next)
                                    {
                                        if (ttt.IsNewlineBefore)
                                        {
                                            if (ttt.IsValue("РАСПОРЯЖЕНИЕ") || MiscHelper.TryAttachWordByLetters("РАСПОРЯЖЕНИЕ", ttt) != null)
                                            {
                                                this.BeforeCoef += 10;
                                                break;
                                            }
                                        }
                                    }
                                    // Stops the outer scan once BeforeCoef reaches 10, whether
                                    // from this search or from earlier referent points.
                                    if (this.BeforeCoef >= 10)
                                        break;
                                }
                            }
                        }
                        if (nn.EndToken == t && (nn.EndToken.IsValue("ПРИКАЗ") || nn.EndToken.IsValue("СПРАВКА")) && su < 5)
                        {
                            if (nn.IsNewlineAfter)
                            {
                                this.BeforeCoef += 10;
                                break;
                            }
                        }
                        if (nn.EndToken == t && nn.EndToken.IsValue("ЛИСТ") && su < 5 && t.Next != null && t.Next.IsValue("СОГЛАСОВАНИЕ"))
                        {
                            this.BeforeCoef += 10;
                            break;
                        }
                    }
                }
                // Moving t to each parsed line's end token keeps a line from being parsed again
                // from its inner tokens.
                List<InstrToken1> lines = new List<InstrToken1>();
                for (Token t = ar.FirstToken; t != null;t = t.Next)
                {
                    if (!t.IsNewlineBefore)
                        continue;
                    InstrToken1 li = InstrToken1.Parse(t, false, null, 0, null, false, 0);
                    if (li != null)
                    {
                        lines.Add(li);
                        t = li.EndToken;
                    }
                }
                if (lines.Count > 0)
                {
                    // Applies even after the keyword scan, so an upper-case first line longer than
                    // 20 characters adds to earlier points.
                    if (lines[0].LengthChar > 20 && lines[0].AllUpper)
                        this.BeforeCoef += 10;
                    bool phone = false;
                    bool person = false;
                    // Only the last three lines are examined. LastNum is taken before the length
                    // filter, but person and phone are sought only in lines of at most 30
                    // characters. Both must be found, possibly on different lines, for AfterCoef
                    // to gain 10.
                    for (int i = lines.Count - 1; i >= 0; i--)
                    {
                        if (i < lines.Count - 3)
                            break;
                        InstrToken1 li = lines[i];
                        if (this.LastNum == null && li.Numbers.Count > 0)
                            this.LastNum = li;
                        if (li.LengthChar > 30)
                            continue;
                        Token pe = _checkPerson(li.BeginToken);
                        if (pe != null)
                        {
                            person = true;
                            if (pe.Next != null && pe.Next.GetReferent() is Dratalix.Ner.Phone.PhoneReferent)
                                phone = true;
                        }
                        if (li.BeginToken.GetReferent() is Dratalix.Ner.Phone.PhoneReferent)
                            phone = true;
                    }
                    if (phone && person)
                        this.AfterCoef += 10;
                }
                // Only this page's first numbered line is compared with prev.LastNum. A delta of 1
                // from NumberingHelper.CalcDelta zeroes both scores, overriding all points given
                // above.
                if (prev != null && prev.LastNum != null)
                {
                    foreach (InstrToken1 li in lines)
                    {
                        if (li.Numbers.Count > 0)
                        {
                            int d = NumberingHelper.CalcDelta(prev.LastNum, li, true);
                            if (d == 1)
                            {
                                this.BeforeCoef = 0;
                                prev.AfterCoef = 0;
                            }
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the token where a short person mention ends, or null. The mention is either
            /// t itself as a person referent, or exactly three person items in the pattern initial,
            /// initial, value or value, initial, initial.
            /// </summary>
            Token _checkPerson(Token t)
            {
                if (t.GetReferent() is Dratalix.Ner.Person.PersonReferent)
                    return t;
                List<PersonItemToken> li = PersonItemToken.TryAttachList(t, PersonItemToken.ParseAttr.No, 10);
                if (li != null && li.Count == 3)
                {
                    if (li[0].Typ == PersonItemToken.ItemType.Initial && li[1].Typ == PersonItemToken.ItemType.Initial && li[2].Typ == PersonItemToken.ItemType.Value)
                        return li[2].EndToken;
                    if (li[1].Typ == PersonItemToken.ItemType.Initial && li[2].Typ == PersonItemToken.ItemType.Initial && li[0].Typ == PersonItemToken.ItemType.Value)
                        return li[2].EndToken;
                }
                return null;
            }
        }
    }
}
