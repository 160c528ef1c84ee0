using System;
using System.Collections.Generic;
using System.Text;

namespace Dratalix.Npa.AttachedDocs
{
	/// <summary>
	/// Текст и исходные данные для генерации прилагаемых к НПА документов (листа согласования, пояснительной записки, писем и т.п.)
	/// </summary>
	public class AttachedDocsData
	{
		/// <summary>
		/// Полный анализируемый текст
		/// </summary>
		public string PlainText;
		
		/// <summary>
		/// Наименование НПА
		/// </summary>
		public string NpaName;
		
		/// <summary>
		/// Именительный падеж наименования НПА
		/// </summary>
		public string NpaTitleNom;
		
		/// <summary>
		/// Родительный падеж наименования НПА
		/// </summary>
		public string NpaTitleGen;
		
		/// <summary>
		/// Название тэга, который будет заменятся на NpaName (его нужно задать в шаблоне). По умолчанию,
		/// "НАИМЕНОВАНИЕ".
		/// </summary>
		public string NpaNameTag = "НАИМЕНОВАНИЕ";
		
		/// <summary>
		/// Название тэга, который будет заменятся на NpaTitleNom (его нужно задать в шаблоне). По умолчанию,
		/// "НАЗВАНИЕ".
		/// </summary>
		public string NpaTitleNomTag = "НАЗВАНИЕ";
		
		/// <summary>
		/// Название тэга, который будет заменятся на NpaTitleGen (его нужно задать в шаблоне). По умолчанию,
		/// "НАЗВАНИЯ".
		/// Известно, что NpaTitleGen может быть null.
		/// </summary>
		public string NpaTitleGenTag = "НАЗВАНИЯ";
		
		/// <summary>
		/// Дополнительные тэги и их значения. Если есть, их можно использовать в шаблонах.
		/// </summary>
		public Dictionary<string, string> AdditionalTagValues = new Dictionary<string, string>();
		
		/// <summary>
		/// Список персон из листа согласования
		/// </summary>
		public List<AttachedDocsPerson> Persons = new List<AttachedDocsPerson>();
		
		/// <summary>
		/// Формирование данных для последующих документов
		/// </summary>
		/// <param name="plainText">полный текст</param>
		/// <param name="persons">список лиц для листа согласования и писем или null, если 
		/// надо его определить автоматически из plainText</param>
		/// <returns>результат</returns>
		public static AttachedDocsData Create(string plainText, List<AttachedDocsPersonEx> persons)
		{
			// Prepare fills the name, the titles and Persons from PlainText. If the text gives no
			// tokens, those fields stay null and Persons stays empty.
			AttachedDocsData res = new AttachedDocsData() { PlainText = plainText };
			Internal.AttachedDocsHelper.Prepare(res, persons);
			return res;
		}
		
		/// <summary>
		/// The first value added under a key wins. Tags are added in this order: name, nominative
		/// title, genitive title, then AdditionalTagValues, so an additional tag can never override
		/// a built-in one.
		/// </summary>
		void _createSubsts(Dictionary<string, string> substs)
		{
			// Null values are not added at all. All keys except this one are stored with spaces
			// removed.
			if (NpaName != null)
				substs.Add(NpaNameTag, NpaName);
			if (NpaTitleNom != null && !substs.ContainsKey(NpaTitleNomTag.Replace(" ", "")))
				substs.Add(NpaTitleNomTag.Replace(" ", ""), NpaTitleNom);
			if (NpaTitleGen != null && !substs.ContainsKey(NpaTitleGenTag.Replace(" ", "")))
				substs.Add(NpaTitleGenTag.Replace(" ", ""), NpaTitleGen);
			foreach (var kp in AdditionalTagValues)
			{
				if (!substs.ContainsKey(kp.Key.Replace(" ", "")))
					substs.Add(kp.Key.Replace(" ", ""), kp.Value);
			}
		}
		
		/// <summary>
		/// Only the last name always comes from p. When ExternPerson is set, its first and middle
		/// names are used even if they are empty, and an empty value becomes "?" so that fn[0] and
		/// mn[0] cannot fail.
		/// </summary>
		void _createPersSubsts(AttachedDocsPerson p, Dictionary<string, string> substs)
		{
			string ln = p.Lastname ?? "?";
			string fn = p.Firstname;
			if (p.ExternPerson != null)
				fn = p.ExternPerson.Firstname;
			string mn = p.Middlename;
			if (p.ExternPerson != null)
				mn = p.ExternPerson.Middlename;
			if (string.IsNullOrEmpty(fn)) 
				fn = "?";
			if (string.IsNullOrEmpty(mn))
				mn = "?";
			// Example: Ivanov, "Petr", "S" gives ФАМИЛИЯИО "Ivanov P.S." and ФАМИЛИЯИМЯОТЧЕСТВО
			// "Ivanov Petr S.".
			substs.Add("ФАМИЛИЯИО", string.Format("{0} {1}.{2}.", ln, fn[0], mn[0]));
			substs.Add("ФАМИЛИЯИМЯОТЧЕСТВО", string.Format("{0} {1} {2}", ln, _outNam(fn), _outNam(mn)));
			substs.Add("ИОФАМИЛИЯ", string.Format("{0}.{1}.{2}", fn[0], mn[0], ln));
			substs.Add("ИМЯОТЧЕСТВОФАМИЛИЯ", string.Format("{0} {1} {2}", _outNam(fn), _outNam(mn), ln));
			substs.Add("ИМЯОТЧЕСТВО", string.Format("{0} {1}", fn, mn));
			if (p.Department != null)
				substs.Add("ПОДРАЗДЕЛЕНИЕ", p.Department);
			if (p.ExternPerson != null && p.ExternPerson.Post != null)
				substs.Add("ДОЛЖНОСТЬ", p.ExternPerson.Post);
			if (p.ExternPerson != null && p.ExternPerson.Degree != null)
				substs.Add("ЗВАНИЕ", p.ExternPerson.Degree);
		}
		
		/// <summary>
		/// A single letter is treated as an initial and gets a period. Null or empty becomes "?".
		/// </summary>
		static string _outNam(string str)
		{
			if (string.IsNullOrEmpty(str))
				return "?";
			else if (str.Length == 1)
				return str + ".";
			else
				return str;
		}
		
		static string _initial(string own, string ext)
		{
			string s = string.IsNullOrEmpty(own) ? ext : own;
			return string.IsNullOrEmpty(s) ? "" : s.Substring(0, 1);
		}
		
		/// <summary>
		/// Генерация листа согласования. 
		/// </summary>
		/// <param name="htmlTmplate">HTML-шаблон</param>
		/// <returns>сгенерированный документ</returns>
		public AttachedDocument GenerateReconciliationSheet(string htmlTmplate)
		{
			AttachedDocument res = new AttachedDocument() { FileName = "Лист_согласования" };
			Dictionary<string, string> substs = new Dictionary<string, string>();
			_createSubsts(substs);
			
			// Each person gets a separate dictionary, kept in the order of Persons.
			List<Dictionary<string, string>> pers = new List<Dictionary<string, string>>();
			foreach (AttachedDocsPerson p in Persons)
			{
				Dictionary<string, string> ps = new Dictionary<string, string>();
				_createPersSubsts(p, ps);
				pers.Add(ps);
			}
			res.Html = Npa.Constructor.Internal.TemplatesHelper.GenerateHtml(htmlTmplate, substs, pers, false);
			return res;
			
		}
		
		/// <summary>
		/// Генерация персональных листов согласовантия. Их количество соответствует количеству персон. 
		/// </summary>
		/// <param name="htmlTmplate">HTML-шаблон</param>
		/// <returns>сгенерированные документы</returns>
		public List<AttachedDocument> GenerateReconciliationSheets(string htmlTmplate)
		{
			List<AttachedDocument> res = new List<AttachedDocument>();
			foreach (AttachedDocsPerson p in Persons)
			{
				AttachedDocument doc = new AttachedDocument();
				// Unlike the substitutions, this prefers p.Firstname and p.Middlename, with no "?"
				// fallback; a missing initial is left out. Example: "Лист_согл_ИвановПС".
				doc.FileName = string.Format("Лист_согл_{0}{1}{2}", p.Lastname, _initial(p.Firstname, p.ExternPerson != null ? p.ExternPerson.Firstname : null), _initial(p.Middlename, p.ExternPerson != null ? p.ExternPerson.Middlename : null));
				Dictionary<string, string> substs = new Dictionary<string, string>();
				// The dictionary is rebuilt for every person so that no values carry over from one
				// document to the next.
				_createSubsts(substs);
				
				List<Dictionary<string, string>> pers = new List<Dictionary<string, string>>();
				Dictionary<string, string> ps = new Dictionary<string, string>();
				_createPersSubsts(p, ps);
				pers.Add(ps);
				doc.Html = Npa.Constructor.Internal.TemplatesHelper.GenerateHtml(htmlTmplate, substs, pers, false);
				res.Add(doc);
			}
			return res;
		}
		
		/// <summary>
		/// Генерация сопроводительных писем в разные организации. Их количество соответствует количеству персон. 
		/// </summary>
		/// <param name="htmlTmplate">HTML-шаблон</param>
		/// <returns>сгенерированные документы</returns>
		public List<AttachedDocument> GenerateLetters(string htmlTmplate)
		{
			List<AttachedDocument> res = new List<AttachedDocument>();
			foreach (AttachedDocsPerson p in Persons)
			{
				AttachedDocument doc = new AttachedDocument();
				// Same naming rule as the personal sheets: a missing initial is left
				// out.
				doc.FileName = string.Format("Письмо_{0}{1}{2}", p.Lastname, _initial(p.Firstname, p.ExternPerson != null ? p.ExternPerson.Firstname : null), _initial(p.Middlename, p.ExternPerson != null ? p.ExternPerson.Middlename : null));
				Dictionary<string, string> substs = new Dictionary<string, string>();
				_createSubsts(substs);
				// Person tags go into the same dictionary as the common tags. Dictionary.Add
				// throws on a duplicate key, so AdditionalTagValues must not reuse the person tag
				// names.
				_createPersSubsts(p, substs);
				doc.Html = Npa.Constructor.Internal.TemplatesHelper.GenerateHtml(htmlTmplate, substs, null, false);
				res.Add(doc);
			}
			return res;
		}
		
		/// <summary>
		/// Генерация пояснительной записки
		/// </summary>
		/// <param name="htmlTmplate">HTML-шаблон</param>
		/// <returns>сгенерированный документ</returns>
		public AttachedDocument GenerateExplanatoryNote(string htmlTmplate)
		{
			// Only the common tags are used here; no person data goes into the note.
			AttachedDocument res = new AttachedDocument() { FileName = "Пояснит_записка" };
			Dictionary<string, string> substs = new Dictionary<string, string>();
			_createSubsts(substs);
			res.Html = Npa.Constructor.Internal.TemplatesHelper.GenerateHtml(htmlTmplate, substs, null, false);
			return res;
		}
		
		public override string ToString()
		{
			StringBuilder res = new StringBuilder();
			if (NpaName != null)
				res.Append(NpaName);
			else
				res.Append("Наименование не выделено");
			return res.ToString();
		}
		
		public void GetDebugInfo(StringBuilder res)
		{
			// Tag names are printed as configured, with any spaces still in them.
			res.AppendFormat("[{0}] = {1}\r\n\r\n", NpaNameTag, NpaName ?? "не определено");
			res.AppendFormat("[{0}] = {1}\r\n\r\n", NpaTitleNomTag, NpaTitleNom ?? "не определено");
			res.AppendFormat("[{0}] = {1}\r\n\r\n", NpaTitleGenTag, NpaTitleGen ?? "не определено");
			foreach (var kp in AdditionalTagValues)
			{
				res.AppendFormat("[{0}] = {1}\r\n\r\n", kp.Key, kp.Value);
			}
			if (Persons.Count > 0)
			{
				res.Append("Персоны листа согласования:");
				foreach (AttachedDocsPerson p in Persons)
				{
					res.Append("\r\n");
					p.GetDebugInfo(res);
				}
			}
		}
	}
}
