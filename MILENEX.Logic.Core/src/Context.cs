/*
 * Holds a string value with begin and end bounds; ToString returns the value.
 */
namespace MILENEX.Rule
{
	public class Context
	{
		public string Value;
		public int[] Bounds;

		public Context(string s = null, int beg = 0, int end = 0) {
			Value = s;
			Bounds = new int[] { beg, end };
		}

		public override string ToString() {
			return Value;
		}
	}
}
