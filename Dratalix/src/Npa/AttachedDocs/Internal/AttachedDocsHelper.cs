/*
 * Fills AttachedDocsData from the raw text of the act in a fixed order. The text is first cut
 * before its appendix, then the act's name and its nominative and genitive titles are found. Last,
 * bracketed person names in the remaining text are collected with their departments, and repeated
 * persons are merged through AttachedDocsPerson.
 */
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Ner.Geo;
using Dratalix.Ner.Org;
using Dratalix.Morph;
using Dratalix.Ner.Person.Internal;
using Dratalix.Npa.Doc;
using Dratalix.Npa.Constructor.Internal;

namespace Dratalix.Npa.AttachedDocs.Internal
{
	internal static class AttachedDocsHelper
	{
		static Processor m_Proc;
		static Processor m_InstrProc;
		static AttachedDocsHelper()
		{
			m_Proc = ProcessorService.CreateProcessor();
			// Every analyzer but GeoAnalyzer is switched off, leaving only geographic recognition
			// active in this processor.
			foreach (Analyzer a in m_Proc.Analyzers)
			{
				if (!(a is GeoAnalyzer))
					a.IgnoreThisAnalyzer = true;
			}
			m_InstrProc = ProcessorService.CreateSpecificProcessor(Dratalix.Ner.Instrument.InstrumentAnalyzer.ANALYZER_NAME);
		}
		
		public static void Prepare(AttachedDocsData res, List<AttachedDocsPersonEx> persons)
		{
			AnalysisResult ar = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(res.PlainText));
			if (ar == null || ar.FirstToken == null)
				return;
			string plainTextFull = res.PlainText;
			// отрежем приложение
			int endCharFull = res.PlainText.Length;
			// An appendix begins at a line that starts with "ПРИЛОЖЕНИЕ", optionally followed by a
			// number, and that then either ends the line or continues with "К". Examples are
			// "Приложение № 1" and "Приложение к постановлению". Nothing from there on is used for
			// the document model or the person search.
			for (Token t = ar.FirstToken.Next; t != null; t = t.Next)
			{
				if (t.IsNewlineBefore && t.IsValue("ПРИЛОЖЕНИЕ", null))
				{
					bool ok = false;
					Token h = t;
					Dratalix.Ner.Decree.Internal.DecreeToken drt = Dratalix.Ner.Decree.Internal.DecreeToken.TryAttach(h.Next, null, false);
					if (drt != null && drt.Typ == Dratalix.Ner.Decree.Internal.DecreeToken.ItemType.Number)
						h = drt.EndToken;
					if (h.IsNewlineAfter)
						ok = true;
					else if (h.Next != null && h.Next.IsValue("К", null))
						ok = true;
					if (ok)
					{
						endCharFull = t.Previous.EndChar;
						plainTextFull = plainTextFull.Substring(0, endCharFull);
						break;
					}
				}
			}
			
			StringBuilder sb = new StringBuilder();
			StringBuilder sb2 = new StringBuilder();
			bool ok0 = false;
			// With an opening "О" or "ОБ", the whole first line becomes the name. If no token ends
			// a line, NpaName stays null, but the title still gets empty quotes.
			if (ar.FirstToken.IsValue("О", null) || ar.FirstToken.IsValue("ОБ", null))
			{
				ok0 = true;
				sb.Append("проект документа «");
				for (Token t = ar.FirstToken; t != null; t = t.Next)
				{
					if (t.IsNewlineAfter)
					{
						res.NpaName = MiscHelper.GetTextValue(ar.FirstToken, t, GetTextAttr.KeepRegister | GetTextAttr.KeepQuotes);
						sb.Append(res.NpaName);
						break;
					}
				}
				sb.Append("»");
			}
			else if (ar.FirstToken.IsValue("НАЗВАНИЕ", null) && ar.FirstToken.Next != null && ar.FirstToken.Next.IsValue("ДОКУМЕНТ", null))
			{
				BracketSequenceToken br = BracketHelper.TryParse(ar.FirstToken.Next.Next, BracketParseAttr.No, 100);
				if (br != null)
				{
					ok0 = true;
					sb.Append("проект документа «");
					sb.Append(res.NpaName = MiscHelper.GetTextValue(br.BeginToken.Next, br.EndToken.Previous, GetTextAttr.KeepRegister | GetTextAttr.KeepQuotes));
					sb.Append("»");
				}
			} 
			if (sb.Length > 0)
			{
				sb2.Append(sb.ToString());
				// Index 6 falls right after "проект", so the genitive title reads "проекта
				// документа «…»".
				sb2.Insert(6, "а");
			}
			else
			{
				// Without either opening, a document model built from the cut text supplies the
				// name and writes both titles.
				DocCreateResult dr = new DocCreateResult();
				dr.CreateFromText(plainTextFull, false, null);
				if (dr.Doc != null)
				{
					if (dr.Doc.SourceNames.Count > 0)
						res.NpaName = dr.Doc.SourceNames[0];
					else if (dr.Doc.Names.Count > 0)
						res.NpaName = dr.Doc.Names[0];
					else
						res.NpaName = dr.Doc.ToString(false);
					sb.Length = 0;
					GenHelper.OutDoc(sb, dr.Doc, MorphCase.Nominative, false, false);
					sb2.Length = 0;
					GenHelper.OutDoc(sb2, dr.Doc, MorphCase.Genitive, false, false);
				}
			}
			if (sb.Length > 0)
				res.NpaTitleNom = sb.ToString();
			if (sb2.Length > 0)
				res.NpaTitleGen = sb2.ToString();
			// Each "(" before the appendix is tried as the start of a three-item name closed by
			// ")", such as "(Иванов И.И.)" or "(И.И. Иванов)".
			for (Token t = ar.FirstToken; t != null; t = t.Next)
			{
				if (t.BeginChar >= endCharFull)
					break;
				if (!t.IsChar('('))
					continue;
				List<PersonItemToken> li = PersonItemToken.TryAttachList(t.Next, PersonItemToken.ParseAttr.No, 10);
				if (li == null || li.Count != 3)
					continue;
				Token tt = li[li.Count - 1].EndToken.Next;
				if (tt == null || !tt.IsChar(')'))
					continue;
				AttachedDocsPerson pers = new AttachedDocsPerson();
				PersonItemToken pt = null;
				PersonItemToken pt1 = null;
				PersonItemToken pt2 = null;
				// Two leading initials mean the surname comes last. Otherwise the surname comes
				// first, and one of the other two items must be an initial.
				if (li[0].Typ == PersonItemToken.ItemType.Initial && li[1].Typ == PersonItemToken.ItemType.Initial)
				{
					pt = li[2];
					pt1 = li[0];
					pt2 = li[1];
				}
				else if (li[1].Typ == PersonItemToken.ItemType.Initial || li[2].Typ == PersonItemToken.ItemType.Initial )
				{
					pt = li[0];
					pt1 = li[1];
					pt2 = li[2];
				}
				else
					continue;
				Token tte = t.Previous;
				// If a bracketed name stands just before "(", tte moves to the token before its
				// opening bracket, searched back within 200 characters.
				if (BracketHelper.CanBeEndOfSequence(tte, true, null, false))
				{
					// определим его начало
					for (Token te1 = tte.Previous; te1 != null && (tte.BeginChar - te1.BeginChar) < 200; te1 = te1.Previous)
					{
						BracketSequenceToken br = BracketHelper.TryParse(te1, BracketParseAttr.No, 100);
						if (br != null && br.EndToken == tte)
						{
							tte = te1.Previous;
							break;
						}
					}
				}
				if (tte == null)
					continue;
				// The token before the person must be a geographic or organization entity, "МВД",
				// or a text token of two or more characters in all upper or mixed case. Otherwise
				// the match is skipped.
				if (tte.GetReferent() is GeoReferent || tte.IsValue("МВД", null) || tte.GetReferent() is OrganizationReferent)
				{ }
				else if ((tte is TextToken) && tte.LengthChar > 1 && (tte.Chars.IsAllUpper || (!tte.Chars.IsAllLower && !tte.Chars.IsAllUpper && !tte.Chars.IsCapitalUpper)))
				{ }
				else
					continue;
				Token te2 = tte;
				// Walking left, "МВД", all-upper tokens and unknown words extend the department
				// start. Geographic entities and brackets are stepped over. A lower-case word
				// other than "ПО", or a capitalized dictionary word, ends the walk.
				for (Token te1 = tte.Previous; te1 != null; te1 = te1.Previous)
				{
					if (te1.IsValue("МВД", null))
						te2 = te1;
					else if (te1.Chars.IsAllUpper)
						te2 = te1;
					else if (te1.GetReferent() is GeoReferent || BracketHelper.IsBracket(te1, true))
					{ }
					else if (te1.Chars.IsAllLower)
					{
						if (te1.IsValue("ПО", null))
							continue;
						break;
					}
					else if ((te1 is TextToken) && te1.LengthChar >= 2)
					{
						MorphClass mc = te1.GetMorphClassInDictionary();
						if (mc.IsUndefined)
							te2 = te1;
						else if (te1.Chars.IsCapitalUpper)
							break;
					}
					else
						break;
				}
				// A department is set only when the walk moved past tte. "РФ" is appended
				// after a space, unless it ends in a geographic entity.
				if (te2 != tte)
				{
					pers.Department = MiscHelper.GetTextValue(te2, tte, GetTextAttr.KeepRegister | GetTextAttr.KeepQuotes);
					if (!(tte.GetReferent() is GeoReferent))
						pers.Department += " РФ";
				}
				if (pers.ExternPerson == null)
				{
					// Prefers the first dative or instrumental form of the surname, and otherwise
					// uses the token's own text.
					if (pt.Lastname != null && pt.Lastname.Vars.Count > 0)
					{
						foreach (PersonItemToken.MorphPersonItemVariant v in pt.Lastname.Vars)
						{
							if (v.Case.IsDative || v.Case.IsInstrumental)
							{
								pers.Lastname = v.Value;
								break;
							}
						}
					}
					if (pers.Lastname == null)
						pers.Lastname = pt.Value;
					pers.Lastname = MiscHelper.ConvertFirstCharUpperAndOtherLower(pers.Lastname);
					pers.Firstname = pt1.Value;
					pers.Middlename = pt2.Value;
				}
				// Spans the department, or just tte when none was found, through ")".
				pers.Annotations.Add(new Dratalix.Ner.TextAnnotation() { BeginChar = te2.BeginChar, EndChar = tt.EndChar });
				bool ok = false;
				// Merges into the first matching person, or else adds a new entry. Scanning
				// resumes after ")".
				foreach (AttachedDocsPerson p in res.Persons)
				{
					if (p.CanBeEqualsWith(pers))
					{
						p.MergeWith(pers);
						ok = true;
						break;
					}
				}
				if (!ok)
					res.Persons.Add(pers);
				t = tt;
			}
		}

	}
}
