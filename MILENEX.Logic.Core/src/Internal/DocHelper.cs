/*
 * Builds Document objects through DocCreateResult, either from plain text or from a file name with
 * optional bytes. Threading is switched off and the caller's progress handler is wrapped in
 * MyProgress. On failure the document gets ErrorMessage and is returned with nothing else filled
 * in. On success _manageRes copies the structure, text, tokens and entities, and the caller then
 * assigns an Id computed from the text. ProgressManyDocs rescales percentages into a sub-range of
 * an overall bar.
 */
using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Unitext;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace MILENEX.Rule.Internal
{
	static class DocHelper
	{
		#region FromTextNew
		public static Document CreateDocumentFromText(string text, AnalysisLevel level = AnalysisLevel.Full, ProgressChangedEventHandler progress = null) {
			// Semantic analysis is skipped for levels ordered below NpaSemantic in the enum.
			bool doNotUseSemantic = level < AnalysisLevel.NpaSemantic;
			Document res = new Document();
			Dratalix.Npa.Doc.DocCreateResult dres = new Dratalix.Npa.Doc.DocCreateResult();
			// Static switch: this turns threading off for every DocCreateResult, not only this
			// one.
			Dratalix.Npa.Doc.DocCreateResult.UseThreading = false;
			MyProgress prog = null;
			if(progress != null) prog = new MyProgress { Prog = progress };

			if(!dres.CreateFromText(text, doNotUseSemantic, prog)) {
				// A fixed fallback message is used when the library supplies no description.
				res.ErrorMessage = dres.ErrDescription ?? "Ошибка формирования документа";
				return res;
			}
			_manageRes(res, dres);
			// The Id is a checksum of the input text, so equal texts get equal Ids. It is also
			// copied to UniText.
			res.Id = RuleHelper.CalcTextId(text);
			if(res.UniText != null) res.UniText.Id = res.Id;
			return res;
		}
		#endregion

		#region FromFile
		public static List<IDocument> CreateDocuments(string fileName, byte[] fileContent, AnalysisLevel level, ProgressChangedEventHandler progress, bool splitFile) {
			List<IDocument> res = new List<IDocument>();
			// The returned list holds just this one document on both the error and the success
			// path.
			Document doc = new Document { FileName = fileName };
			res.Add(doc);
			Dratalix.Npa.Doc.DocCreateResult dres = new Dratalix.Npa.Doc.DocCreateResult();
			Dratalix.Npa.Doc.DocCreateResult.UseThreading = false;
			MyProgress prog = null;
			if(progress != null) prog = new MyProgress { Prog = progress };

			// Below the Npa level the structure of the document is not needed.
			if(!dres.Create(fileName, fileContent, level < AnalysisLevel.Npa, prog)) {
				// As for a text: the document is returned with ErrorMessage set and no Id.
				doc.ErrorMessage = dres.ErrDescription ?? "Ошибка формирования документа";
				return res;
			}
			_manageRes(doc, dres);
			// Unlike the text path, the Id is computed from the extracted plain text, not from the
			// input bytes.
			doc.Id = RuleHelper.CalcTextId(doc.PlainText);
			if(doc.UniText != null) doc.UniText.Id = doc.Id;
			return res;
		}
		#endregion

		/// <summary>
		/// dres.Doc must be non-null. When there is no semantic result, Token and Entities keep the
		/// values they already had.
		/// </summary>
		static void _manageRes(Document res, Dratalix.Npa.Doc.DocCreateResult dres) {
			res.Npa = dres.Doc;
			res.PlainText = dres.Doc.Text;
			if(dres.SemanticResult != null) {
				res.Token = dres.SemanticResult.FirstToken;
				res.Entities = dres.SemanticResult.Entities;
			}
			else { }
			// Only the first InstrumentReferent found becomes NpaDetail.
			foreach(var entt in res.Entities)
				if(entt is Dratalix.Ner.Instrument.InstrumentReferent) {
					res.NpaDetail = entt as Dratalix.Ner.Instrument.InstrumentReferent;
					break;
				}

			res.UniText.RefreshParents();
			res.UniText.GenerateIds();
		}

		#region MyProgress
		/// <summary>
		/// Maps a sub-task's percentage into a slice of the overall range as Percent0 + percent ×
		/// Ratio; for example, Percent0 50 and Ratio 0.5 turn 40 into 70. When Ratio is 1, or the
		/// percentage is negative, the event is passed through unchanged.
		/// </summary>
		class ProgressManyDocs
		{

			public ProgressChangedEventHandler Prog;

			public void ProgressChangedEventHandler(Object sender, ProgressChangedEventArgs e) {
				if(Ratio == 1 || e.ProgressPercentage < 0) Prog(sender, e);
				else {
					int proc1 = Percent0 + (int)(e.ProgressPercentage * Ratio);
					Prog(sender, new ProgressChangedEventArgs(proc1, e.UserState));
				}
			}

			public int Percent0 = 0;
			public double Ratio = 1;
		}

		class MyProgress : Dratalix.Npa.Doc.IDocGeneratorContext
		{
			/// <summary>
			/// Last percentage sent. It starts at -1 so that the first value of 0 or more is
			/// reported.
			/// </summary>
			int m_Last = -1;
			public ProgressChangedEventHandler Prog;
			/// <summary>
			/// Messages reuse the last percentage, so the bar does not move.
			/// </summary>
			public void OutMessage(string msg) {
				Prog(null, new ProgressChangedEventArgs(m_Last, msg));
			}

			/// <summary>
			/// Reports the error with the exception as sender, then returns false.
			/// </summary>
			public bool ProcessError(Exception ex) {
				Prog(ex, new ProgressChangedEventArgs(m_Last, "ERROR: " + ex.Message));
				return false;
			}

			/// <summary>
			/// Converts val/max to a percent. For max above 10000 it divides by max/100 (val 5000,
			/// max 20000 gives 25). For a smaller positive max it uses val*100/max. For max 0 or
			/// less, val is taken as is. Only rising values are forwarded; the method always
			/// returns true.
			/// </summary>
			public bool Progress(int val, int max) {
				int proc = val;
				if(max > 10000) proc /= (max / 100);
				else if(max > 0) proc = (val * 100) / max;
				if(proc > m_Last) {
					Prog(null, new ProgressChangedEventArgs(proc, null));
					m_Last = proc;
				}
				return true;
			}
		}
		#endregion

	}
}
