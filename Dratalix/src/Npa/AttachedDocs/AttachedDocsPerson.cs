/*
 * Holds one person named on a reconciliation sheet and decides when two mentions are the same
 * person. The helper builds a new instance for each bracketed name it finds. It folds that
 * instance into the first existing one that CanBeEqualsWith accepts, using MergeWith. Surnames in
 * different forms are reconciled through one person-recognition processor, created on first use
 * and shared by all instances.
 */
using System.Collections.Generic;
using System.Text;

using Dratalix.Ner;
using Dratalix.Ner.Core;

namespace Dratalix.Npa.AttachedDocs
{
	/// <summary>
	/// Персона для листа  согласования (смотрите AttachedDocsData.Persons)
	/// </summary>
	public class AttachedDocsPerson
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
		/// Подразделение (может не заполняться)
		/// </summary>
		public string Department;
		
		/// <summary>
		/// Персона из внешней базы персон (если она устанавливалась в AttachedDocsData.Create())
		/// </summary>
		public AttachedDocsPersonEx ExternPerson;
		
		/// <summary>
		/// Аннотации, относящиеся к данной персоне. Это выделенные блоки с описанием должности, подразделения.. и координаты данной персоны.
		/// </summary>
		public List<TextAnnotation> Annotations = new List<TextAnnotation>();
		
		/// <summary>
		/// Falls back to ExternPerson's names only when the own name is null, not when it is empty,
		/// and writes the middle initial only after a first initial. Example: Lastname "Иванов",
		/// Firstname "Пётр", Middlename null and extern middle name "Сергеевич" give "Иванов П.
		/// С.".
		/// </summary>
		public override string ToString()
		{
			StringBuilder res = new StringBuilder();
			res.Append(Lastname ?? "?");
			string fn = Firstname;
			if (fn == null && ExternPerson != null) fn = ExternPerson.Firstname;
			if (!string.IsNullOrEmpty(fn)) 
			{
				res.AppendFormat(" {0}.", fn[0]);
				string mn = Middlename;
				if (mn == null && ExternPerson != null) mn = ExternPerson.Middlename;
				if (!string.IsNullOrEmpty(mn)) 
					res.AppendFormat(" {0}.", mn[0]);
			}
			return res.ToString();
		}

		public void GetDebugInfo(StringBuilder res)
		{
			res.Append(ToString());
			if (Department != null)
				res.AppendFormat(", {0}", Department);
			if (ExternPerson != null)
				res.AppendFormat(" -> {0}", ExternPerson);
		}
		
		/// <summary>
		/// If both persons are linked to external records, they match only when they share the same
		/// record object. Otherwise names are compared loosely: a null name, or an initial against
		/// a full name with the same first letter, passes, so "П" fits "Пётр", while two different
		/// full names fail. Unequal surnames must start with the same letter and be merged by
		/// mergeLastnames.
		/// </summary>
		public bool CanBeEqualsWith(AttachedDocsPerson p)
		{
			if (ExternPerson != null && p.ExternPerson != null)
				return ExternPerson == p.ExternPerson;
			if (Firstname == p.Firstname) { }
			else if (Firstname == null || p.Firstname == null) { }
			else if (Firstname[0] != p.Firstname[0]) return false;
			else if (Firstname.Length > 1 && p.Firstname.Length > 1) return false;
			if (Middlename == p.Middlename) { }
			else if (Middlename == null || p.Middlename == null) { }
			else if (Middlename[0] != p.Middlename[0]) return false;
			else if (Middlename.Length > 1 && p.Middlename.Length > 1) return false;
			if (Lastname == p.Lastname) return true;
			if (Lastname[0] != p.Lastname[0]) return false;
			string sum = mergeLastnames(Lastname, p.Lastname);
			if (sum != null) return true;
			return false;
		}
		
		/// <summary>
		/// Keeps any ExternPerson and Department already set and takes the longer first and middle
		/// name, so an initial gives way to a full name. The surname is replaced by the merged
		/// form, written with a capital letter.
		/// </summary>
		public void MergeWith(AttachedDocsPerson p)
		{
			if (ExternPerson == null)
				ExternPerson = p.ExternPerson;
			if (Department == null)
				Department = p.Department;
			if (Lastname != p.Lastname) 
			{
				string ln2 = mergeLastnames(Lastname, p.Lastname);
				if (ln2 != null)
					Lastname = MiscHelper.ConvertFirstCharUpperAndOtherLower(ln2);
			}
			if (p.Firstname != null)
			{
				if (Firstname == null || Firstname.Length < p.Firstname.Length)
					Firstname = p.Firstname;
			}
			if (p.Middlename != null)
			{
				if (Middlename == null || Middlename.Length < p.Middlename.Length)
					Middlename = p.Middlename;
			}
			Annotations.AddRange(p.Annotations);
		}
		
		static Processor m_Proc = null;
		/// <summary>
		/// Puts both surnames after the same initials in one phrase. Returns the surname of the
		/// first recognized person, or null unless exactly two entities come out.
		/// </summary>
		static string mergeLastnames(string n1, string n2)
		{
			if (m_Proc == null)
			{
				m_Proc = ProcessorService.CreateEmptyProcessor();
				m_Proc.AddAnalyzer(new Dratalix.Ner.Person.PersonAnalyzer());
			}
			var ar = m_Proc.Process(new Dratalix.Ner.SourceOfAnalysis(string.Format("доктор А.А.{0}, А.А.{1}", n1, n2)), null, null);
			if (ar == null || ar.Entities.Count != 2)
				return null;
			foreach (var e in ar.Entities)
			{
				if (e is Dratalix.Ner.Person.PersonReferent)
					return e.GetStringValue(Dratalix.Ner.Person.PersonReferent.ATTR_LASTNAME);
			}
			return null;
		}
	}
}
