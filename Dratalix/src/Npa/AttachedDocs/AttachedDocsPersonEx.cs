using System;
using System.Collections.Generic;

using Dratalix.Ner;
using Dratalix.Ner.Core;
using Dratalix.Ner.Person;
using Dratalix.Ner.Org;
using Dratalix.Ner.Geo;
using Dratalix.Ner.Decree;

namespace Dratalix.Npa.AttachedDocs
{
	/// <summary>
	/// Расширенная персона для выделения без указания подразделения в AttachedDocsData.Create()
	/// </summary>
	public class AttachedDocsPersonEx
	{
		/// <summary>
		/// Имя
		/// </summary>
		public string Firstname;
		
		/// <summary>
		/// Отчество
		/// </summary>
		public string Middlename;
		
		/// <summary>
		/// Фамилия
		/// </summary>
		public string Lastname;
		
		/// <summary>
		/// Должность (полный вариант)
		/// </summary>
		public string Post;
		
		/// <summary>
		/// Собственно должность, если есть (она берётся из свойства Post)
		/// </summary>
		public string PurePost;
		
		/// <summary>
		/// Научная степень
		/// </summary>
		public string Degree;
		
		/// <summary>
		/// Название подразделения
		/// </summary>
		public string Department;

		/// <summary>
		/// Сокращённое название подразделения
		/// </summary>
		public string DepartmentShort;
		
		/// <summary>
		/// Example: "Ivanov Petr " keeps a trailing space when Middlename is null.
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0} {1} {2}", Lastname ?? "?", Firstname ?? "?", Middlename ?? "");
		}

		/// <summary>
		/// Признак обработанных данных. Нужно ли задавать корректные неизвестные свойства: 
		/// Должность свойстов PurePost и название подразделения Department.
		/// </summary>
		public bool IsCorrected = false;
		
		/// <summary>
		/// Отработать неизвестные свойства.
		/// </summary>
		public void CorrectData()
		{
			// Set before the empty check, so it is true after any call, even when there was
			// nothing to parse.
			IsCorrected = true;
			if (string.IsNullOrEmpty(Post))
				return;
			// Post may hold several posts separated by ';', and each is parsed separately.
			// PurePost ends up taken from the last recognized part.
			List<string> posts = new List<string>(Post.Split(';'));
			List<string> deps = new List<string>();
			foreach (string p in posts)
			{
				Dratalix.Ner.AnalysisResult ar = Dratalix.Ner.ProcessorService.EmptyProcessor.Process(new Dratalix.Ner.SourceOfAnalysis(p), null, null);
				if (ar == null || ar.FirstToken == null)
					continue;
				Token t = ar.FirstToken;
				// Only parts starting with one of these forms are used; all other parts are
				// skipped.
				if (t.IsValue("НАЧАЛЬНИК", null))
					PurePost = "начальник";
				else if (t.IsValue("ЗАМНАЧАЛЬНИКА", null))
					PurePost = "заместитель начальника";
				else if (t.IsValue("ВРИО", null) && t.Next != null && t.Next.IsValue("НАЧАЛЬНИК", null))
				{
					PurePost = "врио начальника";
					// Skips the extra word so that the step below lands on the first token of the
					// department.
					t = t.Next;
				}
				else if (t.IsValue("ЗАМЕСТИТЕЛЬ", null) && t.Next != null && t.Next.IsValue("НАЧАЛЬНИК", null))
				{
					PurePost = "заместитель начальника";
					t = t.Next;
				}
				else 
					continue;
				t = t.Next;
				if (t == null)
					continue;
				// The department text runs from t to the last token of the part.
				Token t1 = t;
				for (; t1.Next != null; t1 = t1.Next) { }
				string dep = null;
				// Nominative conversion is skipped when the last token is all uppercase. If the
				// conversion yields null, the raw text is used.
				if (!t1.Chars.IsAllUpper)
					dep = MiscHelper.GetTextValue(t, t1, GetTextAttr.KeepRegister | GetTextAttr.FirstNounGroupToNominative | GetTextAttr.KeepQuotes);
				if (dep == null)
					dep = MiscHelper.GetTextValue(t, t1, GetTextAttr.KeepRegister | GetTextAttr.KeepQuotes);
				if (!deps.Contains(dep))
					deps.Add(dep);
			}
			// Filled only when neither field is set. Example: departments of length 40 and 12 give
			// Department the 40-character one and DepartmentShort the 12-character one; on ties
			// the earlier one is kept.
			if (Department == null && DepartmentShort == null)
			{
				if (deps.Count > 0)
				{
					Department = deps[0];
					DepartmentShort = deps[0];
					for (int i = 1; i < deps.Count; i++)
					{
						if (Department.Length < deps[i].Length)
							Department = deps[i];
						if (DepartmentShort.Length > deps[i].Length)
							DepartmentShort = deps[i];
					}
				}
			}
		}
	}
}
