/*
 * String values stored in Atom.Attrs. Atom.IsNumeric tests for the numeric one, and
 * Atom.CanBeEquals requires both atoms to hold the same set.
 */
namespace Dratalix.Goods
{
	public class AtomAttrs
	{
		public const string ATTR_NAME = "name";
		public const string ATTR_NUMERIC = "numeric";
		public const string ATTR_COUNT = "count";
		public const string ATTR_NOUN = "noun";
		public const string ATTR_ADJECTIVE = "adjective";
		public const string ATTR_ORG = "org";
		public const string ATTR_COUNTRY = "country";
		public const string ATTR_PRICE = "price";
		public const string ATTR_SPEC = "specification";
		public const string ATTR_TRADEMARK = "trademark";
		public const string ATTR_CATALOGNUM = "catalognum";
		public const string ATTR_PACKAGING = "packaging";
	}
}
