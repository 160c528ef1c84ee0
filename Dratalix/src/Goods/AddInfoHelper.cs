/*
 * Finds a contract's total price, with any VAT amount, and delivery-condition passages in a parsed
 * document, and adds them to the result set. Every pass runs the text through one shared processor
 * that has only the money analyzer. Prices come from paragraphs reached through containers, lists
 * and docblocks, or from table cells through the table overload. Both price paths use
 * _tryParseTotalPrice to find the token just before the amount, then GoodService.ProcessRecord to
 * fill the record's Molecule, then _processNDS to look for VAT. A second pass over all plaintext
 * items collects delivery conditions.
 */
using System;
using System.Collections.Generic;
using Dratalix.Unitext;
using Dratalix.Ner;
using Dratalix.Morph;
using Dratalix.Ner.Core;

namespace Dratalix.Goods
{
	static class AddInfoHelper
	{
		static Processor m_Proc;
		static AddInfoHelper()
		{
			// The processor starts empty and gets only the money analyzer, so every MoneyReferent
			// test below depends on this setup.
			m_Proc = ProcessorService.CreateEmptyProcessor();
			m_Proc.AddAnalyzer(new Dratalix.Ner.Money.MoneyAnalyzer());
		}

		/// <summary>
		/// Runs the price pass first and then the condition pass. Tables are skipped by the
		/// container walk here and are handled by the table overload.
		/// </summary>
		public static void Process(GoodDocsSet res, GoodDocument doc, AtomsCash cash)
		{
			if (doc.UDoc == null) return;

			if (doc.UDoc.Content is UnitextContainer) _process(res, doc, cash, doc.UDoc.Content as UnitextContainer);
			else if (doc.UDoc.Content is UnitextDocblock)
			{
				UnitextDocblock db = doc.UDoc.Content as UnitextDocblock;
				if (db.Body is UnitextPlaintext) _process(res, doc, cash, db.Body as UnitextPlaintext);
				else if (db.Body is UnitextContainer) _process(res, doc, cash, db.Body as UnitextContainer);
			}

			List<UnitextItem> li = new List<UnitextItem>();
			doc.UDoc.GetAllItems(li, 0);
			foreach (UnitextItem it in li)
			{
				if (it is UnitextPlaintext) _processData(res, doc, it as UnitextPlaintext);
			}
		}
		/// <summary>
		/// A text is skipped if it sits inside a Name or Head container, or inside a table cell
		/// already tagged with GoodData. Otherwise its leading noun phrases are read, and the text
		/// qualifies only when one phrase ends in ПОСТАВКА or ДОСТАВКА and another ends in МЕСТО,
		/// СРОК, ДАТА or ПОРЯДОК. Because of the else-if, one phrase cannot count for both.
		/// </summary>
		static void _processData(GoodDocsSet res, GoodDocument doc, UnitextPlaintext it)
		{
			if (it.Text == null) return;
			UnitextTablecell tc = null;
			// The walk up the parents stops at the first table cell, and tc keeps that cell. If no
			// cell is met, tc ends up null.
			for (UnitextItem t = it.Parent; t != null; t = t.Parent)
			{
				UnitextContainer con = t as UnitextContainer;
				if (con != null)
				{
					if (con.Typ == UnitextContainerType.Name || con.Typ == UnitextContainerType.Head) return;
				}
				tc = t as UnitextTablecell;
				if (tc != null)
				{
					if (tc.Tag is GoodData) return;
					break;
				}
			}

			AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(it.Text));
			bool gostav = false;
			bool conditions = false;
			Token t1 = ar.FirstToken;
			for (; t1 != null; t1 = t1.Next)
			{
				// The scan stops at the first non-text token, for example a money referent, or at
				// a phrase that does not parse. Bracketed groups and comma or "and" tokens are
				// passed over.
				if (!(t1 is TextToken)) break;
				if (t1.IsCommaAnd) continue;
				if (t1.IsChar('('))
				{
					BracketSequenceToken br = BracketHelper.TryParse(t1, BracketParseAttr.No, 100);
					if (br != null) { t1 = br.EndToken; continue; }
				}
				NounPhraseToken npt = NounPhraseHelper.TryParse(t1, NounPhraseParseAttr.No, 0, null);
				if (npt == null) break;
				t1 = npt.EndToken;
				if (t1.IsValue("ПОСТАВКА", null) || t1.IsValue("ДОСТАВКА", null)) gostav = true;
				else if (t1.IsValue("МЕСТО", null) || t1.IsValue("СРОК", null) || t1.IsValue("ДАТА", null) || t1.IsValue("ПОРЯДОК", null)) conditions = true;
			}
			if (!gostav || !conditions) return;

			GoodData d = new GoodData() { Title = "Условие поставки", Color = "aqua", Value = it.Text };
			// If the text starts fewer than 10 characters after its parent container starts, the
			// container's whole flattened text becomes the value and the location.
			if (it.Parent is UnitextContainer && (it.BeginChar - it.Parent.BeginChar) < 10)
			{
				d.Value = it.Parent.GetPlaintextString(new GetPlaintextParam() { NewLine = " ", SetPositions = false }).Trim();
				d.Locations.Add(it.Parent);
			}
			else d.Locations.Add(it);

			// In a table, the next cell to the right in the same row gives the value. A value of
			// 100 characters or less is appended as "title: value", and a longer one replaces the
			// title. Tagging that cell makes _processData return early for text inside it.
			if (tc != null)
			{
				UnitextTable tab = tc.Parent as UnitextTable;
				if (tab == null) return;
				if (tc.ColEnd != tab.ColsCount)
				{
					UnitextTablecell next = tab.GetCell(tc.RowBegin, tc.ColEnd + 1);
					if (next != null && next.Content != null)
					{
						string val = next.Content.GetPlaintextString(new GetPlaintextParam() { NewLine = " ", SetPositions = false }).Trim();
						next.Tag = d;
						if (val != null)
						{
							d.Locations.Add(next.Content);
							if (val.Length > 100) d.Value = val;
							else d.Value = string.Format("{0}: {1}", d.Value, val);
						}
					}
				}
			}
			else if (d.Value.EndsWith(":"))
			{
				// Outside a table, a value ending in a colon takes the text of the next plaintext
				// sibling. Newlines in between are skipped, and any other item stops the search.
				UnitextContainer pa = it.Parent as UnitextContainer;
				if (pa != null)
				{
					int j = pa.Children.IndexOf(it);
					j++;
					for (; j < pa.Children.Count; j++)
					{
						UnitextItem pp = pa.Children[j];
						if (pp is UnitextPlaintext)
						{
							d.Value = string.Format("{0} {1}", d.Value, (pp as UnitextPlaintext).Text);
							break;
						}
						else if (!(pp is UnitextNewline)) break;
					}
				}
			}
			// Only values longer than 40 characters are kept.
			if (d.Value.Length > 40) res.Datas.Add(d);
		}
		/// <summary>
		/// Returns -1 when the paragraph has no price phrase. Returns 1 when a money amount follows
		/// the phrase directly and produces atoms. Returns 0 when a phrase is found but no usable
		/// amount follows it, and the container caller then tries the next paragraph.
		/// </summary>
		static int _process(GoodDocsSet res, GoodDocument doc, AtomsCash cash, UnitextPlaintext ch)
		{
			AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(ch.Text));
			if (ar == null || ar.FirstToken == null) return -1;
			Token t2 = null;
			for (Token t = ar.FirstToken; t != null; t = t.Next)
			{
				t2 = _tryParseTotalPrice(t);
				if (t2 != null) break;
			}
			if (t2 == null) return -1;
			GoodItem rec = new GoodItem() { Typ = GoodItemType.Totalprice, TableTitle = "Цена контракта" };
			rec.Locations.Add(ch);
			if (t2.Next is ReferentToken && t2.Next.GetReferent() is Dratalix.Ner.Money.MoneyReferent)
			{
				rec.SourceText = t2.Next.GetSourceText();
				GoodService.ProcessRecord(rec, cash, null, null);
				if (rec.Molecule.Count > 0)
				{
					res.TotalPrice.Add(new TotalPrice() { RecValue = rec });
					// VAT is searched in the text from the start of the amount onward.
					_processNDS(res.TotalPrice[res.TotalPrice.Count - 1], ch.Text.Substring(t2.Next.BeginChar));
					return 1;
				}
			}
			return 0;
		}

		/// <summary>
		/// Tables are left to the table overload. When a paragraph holds only the phrase (result
		/// 0), an optional newline is consumed and the following paragraph is parsed as the amount.
		/// The loop still visits that paragraph afterwards.
		/// </summary>
		static void _process(GoodDocsSet res, GoodDocument doc, AtomsCash cash, UnitextContainer cnt)
		{
			for (int i = 0; i < cnt.Children.Count; i++)
			{
				UnitextItem it = cnt.Children[i];
				if (it is UnitextTable) continue;
				if (it is UnitextPlaintext)
				{
					int res1 = _process(res, doc, cash, it as UnitextPlaintext);
					if (res1 != 0) continue;
					if (i + 1 < cnt.Children.Count && (cnt.Children[i + 1] is UnitextNewline)) i++;
					if (i + 1 < cnt.Children.Count && (cnt.Children[i+1] is UnitextPlaintext))
					{
						GoodItem rec = new GoodItem() { Typ = GoodItemType.Totalprice, TableTitle = "Цена контракта" };
						var pr = new TotalPrice() { RecValue = rec };
						rec.Locations.Add(it);
						rec.SourceText = (cnt.Children[i + 1] as UnitextPlaintext).Text;
						GoodService.ProcessRecord(rec, cash, null, null);
						if (rec.Molecule.Count > 0)
						{
							// A price whose value is below 200 is dropped.
							if (pr.Value < 200) continue;
							rec.Locations.Add(cnt.Children[i + 1]);
							res.TotalPrice.Add(new TotalPrice() { RecValue = rec });
							_processNDS(res.TotalPrice[res.TotalPrice.Count - 1], rec.SourceText);
						}
					}
				}
				else
				{
					// Lists and docblock bodies are searched recursively. Docblock bodies are
					// processed with a null atoms cache.
					if (it is UnitextList) _process(res, doc, cash, it as UnitextList);
					if (it is UnitextDocblock && (it as UnitextDocblock).Body != null)
					{
						UnitextItem bo = (it as UnitextDocblock).Body;
						if (bo is UnitextPlaintext) _process(res, doc, null, bo as UnitextPlaintext);
						else if (bo is UnitextContainer) _process(res, doc, null, bo as UnitextContainer);
					}
				}
			}
		}
		/// <summary>
		/// Visits each item's content and then its sublist, so nested lists are searched to any
		/// depth.
		/// </summary>
		static void _process(GoodDocsSet res, GoodDocument doc, AtomsCash cash, UnitextList list)
		{
			foreach (UnitextListitem li in list.Items)
			{
				if (li.Content is UnitextContainer) _process(res, doc, cash, li.Content as UnitextContainer);
				else if (li.Content is UnitextPlaintext) _process(res, doc, cash, li.Content as UnitextPlaintext);
				else if (li.Content is UnitextList) _process(res, doc, cash, li.Content as UnitextList);
				if (li.Sublist != null) _process(res, doc, cash, li.Sublist);
			}
		}

		/// <summary>
		/// A merged cell is handled only at its top-left grid position. Returns true if at least
		/// one price was added.
		/// </summary>
		public static bool Process(GoodDocsSet res, GoodDocument doc, UnitextTable tab, AtomsCash cash)
		{
			bool ret = false;
			for (int i = 0; i < tab.RowsCount; i++)
			{
				for (int j = 0; j < tab.ColsCount; j++)
				{
					UnitextTablecell tc = tab.GetCell(i, j);
					// Skipping positions other than a cell's origin means a merged cell is not
					// processed more than once.
					if (tc.ColBegin != j || tc.RowBegin != i || tc.Content == null) continue;
					string val = tc.Content.GetPlaintextString(null);
					AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(val));
					if (ar == null || ar.FirstToken == null) continue;
					Token t2 = _tryParseTotalPrice(ar.FirstToken);
					if (t2 != null)
					{
						GoodItem rec = new GoodItem() { Typ = GoodItemType.Totalprice, TableTitle = "Цена контракта" };
						rec.Locations.Add(tc);
						if (t2.Next is ReferentToken && t2.Next.GetReferent() is Dratalix.Ner.Money.MoneyReferent)
						{
							rec.SourceText = t2.Next.GetSourceText();
							GoodService.ProcessRecord(rec, cash, null, null);
							if (rec.Molecule.Count > 0)
							{
								TotalPrice pr = new TotalPrice() { RecValue = rec };
								if (pr.Value < 200) continue;
								res.TotalPrice.Add(new TotalPrice() { RecValue = rec });
								_processNDS(res.TotalPrice[res.TotalPrice.Count - 1], val.Substring(t2.Next.BeginChar));
								ret = true;
								continue;
							}
						}
						// Without an amount in the same cell, the value is taken from the cell
						// just past the cell's last column. If the cell already reaches the last
						// column, the cell below is used instead. For example, in a 3-column table
						// a cell at column 2 has ColEnd + 1 = 3, which is not below 3, so cell
						// (i+1, 2) is used.
						UnitextTablecell next = (tc.ColEnd + 1) < tab.ColsCount ? tab.GetCell(i, tc.ColEnd + 1) : tab.GetCell(i + 1, j);
						if (next == null || next == tc || next.Content == null) continue;
						rec.SourceText = next.Content.GetPlaintextString(null);
						GoodService.ProcessRecord(rec, cash, null, null);
						if (rec.Molecule.Count > 0)
						{
							TotalPrice pr = new TotalPrice() { RecValue = rec };
							if (pr.Value < 200) continue;
							rec.Locations.Add(next);
							res.TotalPrice.Add(pr);
							_processNDS(res.TotalPrice[res.TotalPrice.Count - 1], rec.SourceText);
							ret = true;
						}
					}

				}
			}
			return ret;
		}

		/// <summary>
		/// Returns the token right after which the amount should start, or null. Leading brackets
		/// and НАЧАЛЬНЫЙ or МАКСИМАЛЬНЫЙ are skipped until ЦЕНА, СТОИМОСТЬ or СУММА is found, and
		/// any other word fails the parse.
		/// </summary>
		static Token _tryParseTotalPrice(Token t)
		{
			if (t == null) return null;
			bool ok = false;
			Token t0 = t;
			for (; t != null; t = t.Next)
			{
				if (t.IsCharOf("()")) { }
				else if (t.IsValue("НАЧАЛЬНЫЙ", null) || t.IsValue("МАКСИМАЛЬНЫЙ", null)) continue;
				else if (t.IsValue("ЦЕНА", null) || t.IsValue("СТОИМОСТЬ", null) || t.IsValue("СУММА", null))
				{
					ok = true;
					break;
				}
				else break;
			}
			if (!ok) return null;
			if (t.Next == null) return null;
			bool hasNotCyrLetter = true;
			// Walks back from the start to the sentence start. A money or percent number before
			// the phrase rejects it. hasNotCyrLetter becomes false if a Cyrillic word precedes the
			// phrase.
			for (Token tt = t0; tt != null; tt = tt.Previous)
			{
				if (tt != t0 && (tt is TextToken) && tt.Chars.IsCyrillicLetter) hasNotCyrLetter = false;
				NumberExToken nn = NumberHelper.TryParseNumberWithPostfix(tt);
				if (nn != null)
				{
					if (nn.ExTyp == NumberExType.Money || nn.ExTyp == NumberExType.Percent) return null;
				}
				if (MiscHelper.CanBeStartOfSentence(tt)) break;
			}
			// The noun phrase that follows, optionally after a preposition, must end in КОНТРАКТ
			// or ДОГОВОР. Otherwise it must end in ТОВАР, ПОСТАВКА or МАТЕРИАЛ, which goes to the
			// stricter branch below.
			NounPhraseToken npt = NounPhraseHelper.TryParse(t.Next, NounPhraseParseAttr.No, 0, null);
			if (npt == null && t.Next != null && t.Next.Morph.Class.IsPreposition) npt = NounPhraseHelper.TryParse(t.Next.Next, NounPhraseParseAttr.No, 0, null);
			if (npt != null && (npt.EndToken.IsValue("КОНТРАКТ", null) || npt.EndToken.IsValue("ДОГОВОР", null))) t = npt.EndToken;
			else if (npt != null && (npt.EndToken.IsValue("ТОВАР", null) || npt.EndToken.IsValue("ПОСТАВКА", null) || npt.EndToken.IsValue("МАТЕРИАЛ", null)))
			{
				t = npt.EndToken.Next;
				if (t == null) return null;
				if (t.IsComma && t.Next != null && t.Next.Morph.Class.IsAdjective) { }
				else if (t.IsValue("ПО", null) || t.IsValue("УСТАНОВИТЬ", null)) { }
				else if (t.IsValue("СОСТАВЛЯТЬ", null) && t.Next != null && t.Next.GetReferent() is Dratalix.Ner.Money.MoneyReferent) return t;
				else return null;
				// After a goods noun, the amount counts only if a contract-like word comes before
				// it in the same sentence. The token before the money is returned.
				bool hasContractWord = false;
				for (; t != null; t = t.Next)
				{
					if (t.IsValue("КОНТРАКТ", null) || t.IsValue("ДОГОВОР", null) || t.IsValue("АУКЦИОН", null) || t.IsValue("ПРИЛОЖЕНИЕ", null) || t.IsValue("ПРОТОКОЛ", null) || t.IsValue("АКТ", null)) hasContractWord = true;
					else if (t.GetReferent() is Dratalix.Ner.Money.MoneyReferent)
					{
						if (hasContractWord) return t.Previous;
						break;
					}
					if (MiscHelper.CanBeStartOfSentence(t)) break;
				}
				return null;
			}
			else return null;
			// Passes over trailing parts: bracket groups, asterisks, ПО or СОГЛАСНО with their
			// noun phrases, genitive phrases and number prefixes.
			while (t.Next != null)
			{
				if (t.Next.IsChar('('))
				{
					BracketSequenceToken br = BracketHelper.TryParse(t.Next, BracketParseAttr.No, 100);
					if (br != null) { t = br.EndToken; continue; }
				}
				if (t.Next.IsChar('*')) { t = t.Next; continue; }
				if (t.Next != null && (t.Next.IsValue("ПО", null) || t.Next.IsValue("СОГЛАСНО", null)))
				{
					t = t.Next;
					while (t.Next != null)
					{
						npt = NounPhraseHelper.TryParse(t.Next, NounPhraseParseAttr.No, 0, null);
						if (npt == null) break;
						t = npt.EndToken;
					}
					continue;
				}
				else if (t.Next.IsValue("В", null) && t.Next.Next != null && t.Next.Next.IsValue("СООТВЕТСТВИЕ", null))
				{
					// If at least one noun phrase follows "В СООТВЕТСТВИЕ", the outer loop
					// continues. Otherwise control falls through to the genitive and number
					// checks.
					bool ok1 = true;
					t = t.Next;
					while (t.Next != null)
					{
						if (t.Next.Morph.Class.IsPreposition) { t = t.Next; continue; }
						npt = NounPhraseHelper.TryParse(t.Next, NounPhraseParseAttr.No, 0, null);
						if (npt == null) break;
						t = npt.EndToken; 
						ok1 = false;
						continue;
					}
					if (!ok1) continue;
				}
				npt = NounPhraseHelper.TryParse(t.Next, NounPhraseParseAttr.No, 0, null);
				if (npt != null && npt.Morph.Case.IsGenitive)
				{
					t = npt.EndToken; continue;
				}
				Token t1 = MiscHelper.CheckNumberPrefix(t.Next);
				if (t1 != null)
				{
					t = t1; continue;
				}
				break;
			}
			if (t.Next != null)
			{
				// With these verbs, the amount is the first money referent in the same sentence,
				// and the token before it is returned.
				if ((t.Next.IsValue("ЯВЛЯТЬСЯ", null) && t.Next.Next != null && t.Next.Next.IsValue("ТВЕРДЫЙ", null)) || t.Next.IsValue("СФОРМИРОВАТЬ", null) || t.Next.IsValue("УСТАНОВИТЬ", null))
				{
					for (; t != null; t = t.Next)
					{
						if (t.GetReferent() is Dratalix.Ner.Money.MoneyReferent) return t.Previous;
						if (MiscHelper.CanBeStartOfSentence(t)) break;
					}
					return null;
				}
				if (t.Next.IsComma && t.Next.Next != null) t = t.Next;
				if (t.Next.IsValue("СОСТАВЛЯТЬ", null))
				{
					t = t.Next;
					if (t.Next != null && (t.Next.IsChar(':') || t.Next.IsHiphen)) t = t.Next;
					// Money followed by a conjunction after СОСТАВЛЯТЬ is rejected when Cyrillic
					// words precede the phrase.
					if (t.Next != null && t.Next.GetReferent() is Dratalix.Ner.Money.MoneyReferent)
					{
						Token tt = t.Next.Next;
						if (tt != null && tt.Morph.Class.IsConjunction)
						{
							if (!hasNotCyrLetter) return null;
						}
					}
				}
			}
			// A final colon or hyphen is consumed, so the caller's t2.Next is the amount.
			if (t.Next != null && (t.Next.IsChar(':') || t.Next.IsHiphen)) t = t.Next;
			return t;
		}
		/// <summary>
		/// A money token that is not the very first token, and comes before the word НДС, ends the
		/// search. After НДС, the next money token becomes RecNds. That record reuses the first
		/// atom of RecValue, which callers fill before this call. For example, "1 000 руб., в т.ч.
		/// НДС 180 руб." gives 180 as the VAT. A token on a new line stops the scan.
		/// </summary>
		static void _processNDS(TotalPrice pr, string txt)
		{
			AnalysisResult ar = m_Proc.Process(new SourceOfAnalysis(txt));
			if (ar == null) return;
			bool nds = false;
			for (Token t = ar.FirstToken; t != null; t = t.Next)
			{
				if (t.GetReferent() is Dratalix.Ner.Money.MoneyReferent)
				{
					Dratalix.Ner.Money.MoneyReferent mr = t.GetReferent() as Dratalix.Ner.Money.MoneyReferent;
					if (nds)
					{
						pr.RecNds = new GoodItem() { SourceText = t.GetSourceText(), Typ = GoodItemType.Unitprice, TableTitle = "НДС" };
						pr.RecNds.Molecule.Add(new AtomInRecord() { Atom = pr.RecValue.Molecule[0].Atom, Parameter = Dratalix.Util.MiscHelper.OutDouble(mr.RealValue) });
						break;
					}
					else if (t != ar.FirstToken) return;
				}
				else if (t.IsValue("НДС", null))
				{
					nds = true;
				}
				else if (t.IsNewlineBefore) break;
			}
		}
	}
}
