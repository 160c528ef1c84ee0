/*
 * Static helpers for matching rule patterns against token chains from the NER processor. GetNorm
 * reduces a token to a normal form, or to null for short or non-text tokens and function words.
 * NormsList, NormString, Similarity and OrgNamesCanBeEqual build on GetNorm to compare phrases.
 * The Check* methods walk a token chain through a ref cursor that is left on the matched token.
 * Other members compute checksum ids, generate name variants, check substrings, and normalize
 * quotes, booleans and Basic-style substrings.
 */
using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Ner.Person;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MILENEX.Rule
{
	#region RuleHelper
	public static class RuleHelper
	{
		public static string Nbsp = "\u00A0";
		/// <summary>
		/// The id is the byte sum plus the length shifted left 16 bits. Bytes {1,2} give 3 + 131072
		/// = 131075, so the result is "doc131075".
		/// </summary>
		public static string CalcDocumentId(byte[] data) {
			if(data == null) return null;
			long l = 0;
			for(int i = 0; i < data.Length; i++) {
				int b = data[i] & 0xFF;
				l += b;
			}
			l += ((long)data.Length) << 16;
			if(l < 0) l = -l;
			return "doc" + l;
		}

		/// <summary>
		/// Same scheme over UTF-16 code units: "ab" gives 97 + 98 + (2 &lt;&lt; 16) = 131267, so
		/// the result is "text131267".
		/// </summary>
		public static string CalcTextId(string str) {
			if(str == null) return null;
			long l = 0;
			for(int i = 0; i < str.Length; i++) {
				int b = (int)(str[i] & 0xFFFF);
				l += b;
			}
			l += str.Length << 16;
			if(l < 0) l = -l;
			return "text" + l;
		}

		/// <summary>
		/// True when every character of subText that falls inside txt matches from txtStart.
		/// Characters past the end of txt are not checked, and a negative start fails.
		/// </summary>
		public static bool CheckSubtext(string txt, int txtStart, string subText) {
			if(txtStart < 0) return false;
			for(int i = 0; i < subText.Length && i + txtStart < txt.Length; i++)
				if(txt[i + txtStart] != subText[i]) return false;
			return true;
		}

		/// <summary>
		/// Returns the index just past the last matched character of txt, or -1. Whitespace is
		/// skipped on both sides, and with ignoreSpecialChars so are non-letters. A skippable
		/// character in txt before the first match fails at once. For example, txt "a b" against
		/// "ab" from 0 returns 3.
		/// </summary>
		public static int CheckSubtextIgnoreWhitespaces(string txt, int txtStart, string subText, bool ignoreSpecialChars) {
			int i = txtStart;
			int j = 0;
			int end = txtStart;
			while(i < txt.Length && j < subText.Length) {
				char ct = txt[i];
				char cs = subText[j];
				if(char.IsWhiteSpace(cs)) {
					j++;
					continue;
				}
				if(char.IsWhiteSpace(ct)) {
					if(j == 0) return -1;
					i++;
					continue;
				}
				if(ignoreSpecialChars) {
					if(!char.IsLetter(cs)) {
						j++;
						continue;
					}
					if(!char.IsLetter(ct)) {
						if(j == 0) return -1;
						i++;
						continue;
					}
				}
				if(ct != cs) return -1;
				i++;
				j++;
				end = i;
			}
			// If txt runs out first, even when only skippable trailing characters of subText
			// remain, the result is -1.
			return j < subText.Length ? -1 : end;
		}

		/// <summary>
		/// Shared processor created once when the class loads; GetStringVariants does all its
		/// analysis through it.
		/// </summary>
		static Processor m_Proc0 = ProcessorService.CreateEmptyProcessor();
		/// <summary>
		/// Collapses whitespace, then returns up to three variants. The first has the leading noun
		/// phrase in normal-case singular. The second is the original, when it differs and the head
		/// is not an organization type. The third has the first Cyrillic word replaced by its
		/// lemma. Each source word keeps its letter case, and «» become straight quotes.
		/// </summary>
		public static List<string> GetStringVariants(string str) {
			str = str.Replace('\u00A0', ' ').Replace('\r', ' ').Replace('\n', ' ');
			while(str.Contains("  "))
				str = str.Replace("  ", " ");
			List<string> res = new List<string>();
			string srcStr = str;
			Dratalix.Ner.AnalysisResult ar = m_Proc0.Process(new Dratalix.Ner.SourceOfAnalysis(str));
			if(ar == null) {
				res.Add(str);
				return res;
			}
			bool sks = false;
			Dratalix.Ner.Token t = ar.FirstToken;
			// When one bracketed sequence spans the whole string, sks is set, parsing starts after
			// the opening bracket, and the outer characters are stripped from the results later.
			if(Dratalix.Ner.Core.BracketHelper.CanBeStartOfSequence(ar.FirstToken, false, false)) {
				Dratalix.Ner.Core.BracketSequenceToken br = Dratalix.Ner.Core.BracketHelper.TryParse(ar.FirstToken);
				if(br != null && br.EndToken.Next == null) {
					sks = true;
					t = t.Next;
				}
			}
			Dratalix.Ner.Core.NounPhraseToken npt = Dratalix.Ner.Core.NounPhraseHelper.TryParse(t, Dratalix.Ner.Core.NounPhraseParseAttr.No, 0);

			string opFull = null;
			// The phrase is used only if its head is a dictionary noun or the first token is not
			// all caps.
			if(npt != null && (npt.Noun.GetMorphClassInDictionary().IsNoun || !t.Chars.IsAllUpper)) {
				string opsNrmStr = npt.GetNormalCaseText(null, Dratalix.Morph.MorphNumber.Singular);
				if(opsNrmStr != null) {
					string[] arr = opsNrmStr.Split(' ');
					StringBuilder tmp = new StringBuilder(sks ? str.Substring(0, t.BeginChar) : "");
					Token tn = t;
					for(int i = 0; i < arr.Length && tn != null; tn = tn.Next) {
						string s = tn.GetSourceText();
						// A hyphenated normal-form word takes the source word, the hyphen and the
						// next word together.
						if(arr[i].IndexOf('-') > 0 && tn.Next != null && tn.Next.IsHiphen && tn.Next.Next != null) {
							s = string.Format("{0}-{1}", s, tn.Next.Next.GetSourceText());
							tn = tn.Next.Next;
						}
						// A source word that differs from its normal form, ignoring case, is
						// replaced by it, with the source's lowercase or capitalized case
						// restored.
						if(string.Compare(s, arr[i], true) != 0) {
							s = arr[i];
							if(tn.Chars.IsAllLower)
								s = s.ToLower();
							else if(tn.Chars.IsCapitalUpper)
								s = MiscHelper.ConvertFirstCharUpperAndOtherLower(s);
						}
						if(tmp.Length > 0) tmp.Append(' ');
						tmp.Append(s);
						i++;
					}
					// Source text after the noun phrase is appended unchanged.
					if(tn != null)
						tmp.AppendFormat(" {0}", str.Substring(tn.BeginChar));
					// If the head noun starts an organization type, the original is not kept as a
					// second variant.
					if(npt.Noun.GetMorphClassInDictionary().IsNoun && Dratalix.Ner.Org.Internal.OrgItemTypeToken.TryAttach(t, false) != null) { }
					else
						opFull = str;
					str = tmp.ToString();
				}
			}
			if(sks) {
				// Removes the first and last characters, the enclosing brackets.
				str = str.Substring(0, str.Length - 1).Substring(1).Trim();
				if(opFull != null)
					opFull = opFull.Substring(0, opFull.Length - 1).Substring(1).Trim();
			}
			res.Add(str);
			if(opFull != null && opFull != str)
				res.Add(opFull);
			// Builds its variant from srcStr, the cleaned text before noun-phrase rewriting; it is
			// added only if not already present.
			if(ar.FirstToken != null && ar.FirstToken.Chars.IsCyrillicLetter && ar.FirstToken is Dratalix.Ner.TextToken) {
				string lem = (ar.FirstToken as Dratalix.Ner.TextToken).Lemma;
				if(ar.FirstToken.Chars.IsAllLower)
					lem = lem.ToLower();
				else if(ar.FirstToken.Chars.IsCapitalUpper)
					lem = MiscHelper.ConvertFirstCharUpperAndOtherLower(lem);
				if(ar.FirstToken.Next != null) opFull = string.Format("{0} {1}", lem, srcStr.Substring(ar.FirstToken.Next.BeginChar));
				else opFull = lem;
				if(!res.Contains(opFull)) res.Add(opFull);
			}
			for(int i = 0; i < res.Count; i++) res[i] = res[i].Replace('«', '"').Replace('»', '"');
			return res;
		}

		/// <summary>
		/// Basic-style Mid with a 0-based start. It returns an empty string when str is null or
		/// empty or bInd is not below Length-1, so "abc" with bInd 2 gives "". A negative or
		/// too-long len takes the rest of the string.
		/// </summary>
		public static string VBAMid(string str, int bInd, int len = -1) {
			if(string.IsNullOrEmpty(str) || !(bInd < str.Length - 1)) return "";
			if(len < 0 || bInd + len > str.Length) return str.Substring(bInd);
			return str.Substring(bInd, len);
		}

		/// <summary>
		/// Because of VBAMid's start rule, strings of length 0 or 1 give "".
		/// </summary>
		public static string VBALeft(string str, int len) {
			return RuleHelper.VBAMid(str, 0, len);
		}

		#region quotes
		/// <summary>
		/// Typographic quotes that QuotesNorm maps to a plain double quote.
		/// </summary>
		static string quotes = "«»“”";
		public static string QuotesNorm(string str) {
			if(!string.IsNullOrEmpty(str)) {
				string qq = quotes;
				for(int i = 0; i < qq.Length; i++) {
					char qw = qq[i];
					str = str.Replace(qw, '"');
				}
			}
			return str;
		}
		#endregion

		/// <summary>
		/// False only if some character is lowercase and has a distinct uppercase form. Digits,
		/// punctuation and an empty string pass.
		/// </summary>
		public static bool IsCapsOnly(string str) {
			foreach(char c in str) {
				string cs = c.ToString();
				string lc = cs.ToLower();
				if(lc == cs && lc.ToUpper() != lc) return false;
			}
			return true;
		}

		/// <summary>
		/// Checks run in order. The three fixed words pass through first, and numbers return their
		/// value. Tokens under two characters, non-text tokens, conjunctions, misc words,
		/// prepositions and pronouns give null. With nrm false the upper-cased source is returned,
		/// and with lemmizate false the normal-case text. Otherwise the upper-cased source goes
		/// through morphology, and for each item the first word form's NormalFull (else
		/// NormalCase), or the lemma when there are no forms, is joined with spaces.
		/// </summary>
		public static string GetNorm(Token tk, bool nrm = true, bool lemmizate = true) {
			if(tk == null) return null;
			string ns = tk.GetSourceText().ToUpper();
			string ss = tk.GetNormalCaseText();
			if(ss == "НЕ" || ss == "НЕТ" || ss == "ДА") return ss;
			if(tk is NumberToken) return ((NumberToken)tk).Value;
			if(tk.LengthChar < 2) return null;
			TextToken tt = tk as TextToken; if(tt == null) return null;
			var many = tt.Morph.Class;
			if(many.IsConjunction || many.IsMisc || many.IsPreposition || many.IsPronoun)
				return null;
			if(!nrm) return ns.ToUpper();
			string str = tt.GetNormalCaseText();
			if(!lemmizate) return str;

			var lt = Dratalix.Morph.MorphologyService.Process(ns);
			if(lt == null) return null;
			str = "";
			foreach(var li in lt) {
				string s1_1 = li.GetLemma();
				if(li.WordForms != null && li.WordForms.Count > 0) {
					var v0 = li.WordForms[0];
					s1_1 = v0.NormalFull == null ? v0.NormalCase : v0.NormalFull;
				}
				str += string.IsNullOrWhiteSpace(str) ? s1_1 : " " + s1_1;
			}

			return str;
		}

		/// <summary>
		/// Normalizes the token's normal-case text through NormString, so function words are
		/// dropped.
		/// </summary>
		public static string GetLemma(Token t) {
			if(t == null) return null;
			return NormString(t.GetNormalCaseText());
		}

		/// <summary>
		/// Joins each morphology item's lemma with spaces; the result is null only if morphology
		/// returns null.
		/// </summary>
		public static string GetLemma(string word) {
			var lt = Dratalix.Morph.MorphologyService.Process(word);
			if(lt == null) return null;
			string str = "";
			foreach(var li in lt) {
				string s1_1 = li.GetLemma();
				str += string.IsNullOrWhiteSpace(str) ? li.GetLemma() : " " + li.GetLemma();
			}
			return str;
		}

		/// <summary>
		/// Tokenizes str1 with the empty processor and keeps the non-blank GetNorm results for
		/// comparison with str2.
		/// </summary>
		public static double Similarity(string str1, string str2) {
			Dratalix.Ner.AnalysisResult ar = Dratalix.Ner.ProcessorService.EmptyProcessor.Process(new Dratalix.Ner.SourceOfAnalysis(str1));
			List<string> norms1 = new List<string>();
			for(Dratalix.Ner.Token t = ar.FirstToken; t != null; t = t.Next) {
				string nrm = RuleHelper.GetNorm(t, true, true);
				if(!string.IsNullOrWhiteSpace(nrm)) norms1.Add(nrm);
			}
			return Similarity(norms1, str2);
		}

		public static double Similarity(List<string> norms, string str) {
			Dratalix.Ner.AnalysisResult ar = Dratalix.Ner.ProcessorService.EmptyProcessor.Process(new Dratalix.Ner.SourceOfAnalysis(str));
			List<string> norms2 = new List<string>();
			for(Dratalix.Ner.Token t = ar.FirstToken; t != null; t = t.Next) {
				string nrm = RuleHelper.GetNorm(t, true, true);
				if(!string.IsNullOrWhiteSpace(nrm)) norms2.Add(nrm);
			}
			return Similarity(norms, norms2);
		}
		/// <summary>
		/// Greedy matching. Each norm of norms2 takes the first unused equal norm of norms1 after
		/// the last in-order match. Failing that, it takes an earlier unused one, and this lowers
		/// ratio to 0.7 for the whole result. The score is ratio × matches / (count1 + count2 −
		/// matches). [A,B,C] vs [A,C] gives 2/3; [A,B] vs [B,A] gives 0.7 × 2/2 = 0.7; two empty
		/// lists give 1.
		/// </summary>
		public static double Similarity(List<string> norms1, List<string> norms2) {
			int lastExactIndex = -1;
			int count1 = norms1.Count;
			int count2 = norms2.Count;
			int count = 0;
			double ratio = 1.0;
			// Marks indexes of norms1 already matched; any non-null entry means taken.
			System.Collections.Hashtable used = new System.Collections.Hashtable();
			foreach(var n2 in norms2) {
				// Stops once as many matches as norms1 has entries have been found.
				if(count >= count1)
					break;
				if(n2 == null) continue;

				bool next = false;
				for(int i1 = lastExactIndex + 1; i1 < count1; i1++)
					if(used[i1] == null)
						if(n2.Equals(norms1[i1])) {
							used[i1] = false;
							count++;
							lastExactIndex = i1;
							next = true;
							break;
						}
				if(next != false) continue;
				for(int i1 = 0; i1 < lastExactIndex; i1++)
					if(used[i1] == null)
						if(n2.Equals(norms1[i1])) {
							used[i1] = false;
							count++;
							next = true;
							ratio = 0.7;
							break;
						}
			}
			double k = (count1 + count2 - count);
			if(k < 1) return 1.0;
			k = ratio * count / k;
			return k;
		}

		public static double SimilaritySmpl(string str1, string str2) {
			return str1 == str2 ? 1 : 0;
		}


		/// <summary>
		/// True when one name's norms, counted with repeats, are all contained in the other's.
		/// Norms [A,B] and [A,B,C] give true; [A,C] and [A,B] give false.
		/// </summary>
		public static bool OrgNamesCanBeEqual(string nam1, string nam2) {
			Dratalix.Ner.AnalysisResult ar = Dratalix.Ner.ProcessorService.EmptyProcessor.Process(new Dratalix.Ner.SourceOfAnalysis(nam1));
			List<string> norms1 = new List<string>();
			for(Dratalix.Ner.Token t = ar.FirstToken; t != null; t = t.Next) {
				string nrm = RuleHelper.GetNorm(t, true, true);
				if(!string.IsNullOrWhiteSpace(nrm)) norms1.Add(nrm);
			}

			ar = Dratalix.Ner.ProcessorService.EmptyProcessor.Process(new Dratalix.Ner.SourceOfAnalysis(nam2));
			List<string> norms2 = new List<string>();
			for(Dratalix.Ner.Token t = ar.FirstToken; t != null; t = t.Next) {
				string nrm = RuleHelper.GetNorm(t, true, true);
				if(!string.IsNullOrWhiteSpace(nrm)) norms2.Add(nrm);
			}

			List<string> norms = new List<string>(norms2);
			foreach(string ss1 in norms1)
				norms.Remove(ss1);
			if(norms.Count < 1) return true;
			norms = new List<string>(norms1);
			foreach(string ss2 in norms2)
				norms.Remove(ss2);
			return norms.Count < 1;
		}

		/// <summary>
		/// Returns null for null input and an empty list for blank input, before any processing.
		/// </summary>
		public static List<string> NormsList(string str, bool nrm=true) {
			if(str == null) return null;
			if(string.IsNullOrWhiteSpace(str)) return new List<string>();
			Dratalix.Ner.AnalysisResult ar = ProcessorService.EmptyProcessor.Process(new Dratalix.Ner.SourceOfAnalysis(str));
			return NormsList(ar.FirstToken, nrm);
		}


		/// <summary>
		/// A count above 0 caps the number of norms collected. Tokens with blank norms are skipped
		/// and do not count.
		/// </summary>
		public static List<string> NormsList(Token t, bool nrm = true, int count=0) {
			List<string> norms1 = new List<string>();
			for(Dratalix.Ner.Token t1 = t; t1 != null; t1 = t1.Next) {
				if(count>0 && norms1.Count>=count) break;
				string nrm1 = GetNorm(t1, nrm);
				if(!string.IsNullOrWhiteSpace(nrm1)) {
					norms1.Add(nrm1);
				}
			}
			return norms1;
		}

		public static string NormString(string str) {
			if(str == null) return null;
			return string.Join(" ", NormsList(str));
		}

		/// <summary>
		/// Case-insensitive. Only the three listed words give true; null, empty and anything else
		/// give false.
		/// </summary>
		public static bool StrToBool(string str) {
			if(string.IsNullOrEmpty(str)) return false;
			switch(str.ToLower()) {
				case "yes":
				case "true":
				case "да":
				return true;
			}
			return false;
		}

		public static List<string> ToStrList(List<RuleConfigItemString> list) {
			if(list == null) return null;
			List<string> res = new List<string>();
			foreach(RuleConfigItemString s in list)
				res.Add(s.Value);
			return res;
		}

		/// <summary>
		/// Returns the first child of type Name. Failing that it returns the last Name2 child, and
		/// failing both, dp itself.
		/// </summary>
		public static Dratalix.Npa.Doc.DocPart GetName(Dratalix.Npa.Doc.DocPart dp) {
			if(dp == null) return null;
			Dratalix.Npa.Doc.DocPart name2 = null;
			foreach(Dratalix.Npa.Doc.DocPart dpc in dp.Children) {
				switch(dpc.Typ) {
					case Dratalix.Npa.Doc.DocPartTyp.Name:
					return dpc;
					case Dratalix.Npa.Doc.DocPartTyp.Name2:
					name2 = dpc;
					break;
				}
			}
			if(name2 == null) return dp;
			return name2;
		}

		/// <summary>
		/// norm holds alternatives separated by '|'. Tokens that are neither letters nor numbers
		/// are skipped until a match. The first non-matching letter or number token ends the search
		/// with false. On a match, t1 is left on the matched token.
		/// </summary>
		public static bool CheckWord(string norm, ref Token t1) {
			string[] norms = norm.Split('|');
			for(; t1 != null; t1 = t1.Next) {
				string nrm = GetNorm(t1);
				foreach(var nn in norms) {
					if(nrm == nn) return true;
				}
				if(t1.IsLetters) return false;
				if(t1 is NumberToken) return false;
			}
			return false;
		}

		/// <summary>
		/// Only tokens whose norm is null are skipped; the first token with a norm decides. A
		/// null-norm MetaToken is searched recursively from its BeginToken, and on success t1 is
		/// set to the inner matched token.
		/// </summary>
		public static bool CheckWordNoMisk(string norm, ref Token t1, bool lemmizate = true) {
			string[] norms = norm.Split('|');
			for(; t1 != null; t1 = t1.Next) {
				string nrm = GetNorm(t1, true, lemmizate);
				if(nrm == null) {
					if(t1 is MetaToken) {
						MetaToken mt = t1 as MetaToken;
						Token tt1 = mt.BeginToken;
						if(!CheckWordNoMisk(norm, ref tt1, lemmizate))
							return false;
						t1 = tt1;
						return true;
					}
					continue;
				}
				foreach(var nn in norms) {
					if(nrm == nn) return true;
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// Matches norms in sequence, moving t1 to the next token after each match except the last,
		/// so t1 ends on the last matched token.
		/// </summary>
		public static bool CheckChainWithAbrs(List<string> norms, ref Token t1, List<NumList> numDiaps = null) {
			int i = -1;
			int n = norms.Count;
			foreach(string s in norms) {
				if(!CheckWordWithAbrs(s, ref t1, numDiaps)) return false;
				if(++i < n - 1) t1 = t1.Next;
			}
			return true;
		}

		/// <summary>
		/// Skips tokens with an empty norm, then compares prefixes up to the shorter length, so a
		/// short form matches its longer word either way. A numeric alternative can also match when
		/// the token lies in a NumList range whose NumStrings holds it. t1 then moves to the first
		/// token starting at or after that range's end. The scan stops at the first range that
		/// starts after the token.
		/// </summary>
		public static bool CheckWordWithAbrs(string norm, ref Token t1, List<NumList> numDiaps) {
			string[] norms = norm.Split('|');
			for(; t1 != null; t1 = t1.Next) {
				string nrm = GetNorm(t1);
				if(string.IsNullOrEmpty(nrm)) continue;
				foreach(var nn in norms) {
					int l = Math.Min(nn.Length, nrm.Length);
					if(nrm.Substring(0, l) == nn.Substring(0, l)) return true;
					if(!int.TryParse(nn, out l) || numDiaps==null) continue;
					foreach(NumList nl in numDiaps) {
						if(nl.EndChar < t1.EndChar) continue;
						if(nl.BegChar > t1.BeginChar) break;
						if(nl.NumStrings[nn] == null) break;
						while(t1 != null)
							if(t1.BeginChar < nl.EndChar) t1 = t1.Next;
							else break;
						return true;
					}
				}
				return false;
			}
			return false;
		}

		/// <summary>
		/// Same chaining as CheckChainWithAbrs, with CheckWord for each item.
		/// </summary>
		public static bool CheckChain(List<string> norms, ref Token t1) {
			int i = -1;
			int n = norms.Count;
			foreach(string s in norms) {
				if(!RuleHelper.CheckWord(s, ref t1)) return false;
				if(++i < n - 1) t1 = t1.Next;
			}
			return true;
		}

		/// <summary>
		/// A null or empty list matches only a null token. After each match except the last, t1
		/// moves on. The chain fails if that token is null or starts before the point where the
		/// current word's search began.
		/// </summary>
		public static bool CheckChainNoMisk(List<string> norms, ref Token t1, bool lemmizate=false) {
			if(norms == null || norms.Count < 1) return t1 == null;
			if(t1 == null) return false;
			int i = 1;
			int n = norms.Count;
			foreach(string s in norms) {
				var t0 = t1.BeginChar;
				if(!RuleHelper.CheckWordNoMisk(s, ref t1, lemmizate)) return false;
				if(++i > n) return true;
				t1 = t1.Next;
				if(t1 == null || t1.BeginChar < t0) return false;
			}
			return true;
		}

		public static bool IsValidWord(Token t) {
			return t is MetaToken || t is NumberToken || t.IsLetters;
		}
	}
	#endregion
}
