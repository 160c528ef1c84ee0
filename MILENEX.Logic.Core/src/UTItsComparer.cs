/*
 * Orders UnitextItems by ascending start; at equal starts, the longer item comes first.
 */
using Dratalix.Unitext;
using System.Collections.Generic;

namespace MILENEX.Rule
{
	public class UTItsComparer : IComparer<UnitextItem>
	{
		public int Compare(UnitextItem x, UnitextItem y) {
			if(x.BeginChar < y.BeginChar) return -1;
			else if(x.BeginChar > y.BeginChar) return 1;
			else if(x.EndChar < y.EndChar) return 1;
			else if(x.EndChar > y.EndChar) return -1;
			return 0;
		}
	}
}
