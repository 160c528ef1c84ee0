/*
 * Character range with a hashtable of number strings looked up by key.
 */
using System.Collections;

namespace MILENEX.Rule
{
	public class NumList
	{
		public int BegChar;
		public int EndChar;
		public Hashtable NumStrings = new Hashtable();
	}
}
