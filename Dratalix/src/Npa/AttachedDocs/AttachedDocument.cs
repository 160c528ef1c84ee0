namespace Dratalix.Npa.AttachedDocs
{
	/// <summary>
	/// Дополнительный документ к НПА
	/// </summary>
	public class AttachedDocument
	{
		/// <summary>
		/// Название файла
		/// </summary>
		public string FileName;
		
		/// <summary>
		/// HTML представление
		/// </summary>
		public string Html;
		
		/// <summary>
		/// Returns null when FileName was not set.
		/// </summary>
		public override string ToString()
		{
			return FileName;
		}
	}
}
