// Stand-in for the text-analysis engine that Dratalix is built on: the named-entity analyzers
// that find nothing (their Initialize registers nothing, their helpers answer "nothing found") and
// their referents, with the namespaces that Dratalix's using lines name; not rebuilt here. Only the
// members that Dratalix and MILENEX.Logic.Core call.

namespace Dratalix.Ner.Address
{
    /// <summary>
    /// Declares entity analyzers whose static Initialize does nothing and whose inherited Process
    /// adds no entities, referent types that carry only plain properties, a MailLine.IsKeyword that
    /// answers false for every token, and an empty NamespaceHolder class in each Internal namespace
    /// so that a using line naming that namespace compiles.
    /// </summary>
    public class AddressAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }
}

namespace Dratalix.Ner.Address.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Booklink
{
    public class BookLinkAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }
}

namespace Dratalix.Ner.Booklink.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Date
{
    public class DateAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    /// <summary>Date (parts that are not known are 0)</summary>
    public class DateReferent : Referent
    {
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
    }

    /// <summary>Date range</summary>
    public class DateRangeReferent : Referent
    {
        public DateReferent DateFrom { get; set; }
        public DateReferent DateTo { get; set; }
    }
}

namespace Dratalix.Ner.Date.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Definition
{
    public class DefinitionAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }
}

namespace Dratalix.Ner.Definition.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Denomination
{
    public class DenominationAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }
}

namespace Dratalix.Ner.Denomination.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Geo
{
    public class GeoAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public class GeoReferent : Referent
    {
        public bool IsState { get; set; }
        /// <summary>Two-letter country code</summary>
        public string Alpha2 { get; set; }
    }
}

namespace Dratalix.Ner.Geo.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Keyword
{
    public class KeywordAnalyzer : Analyzer
    {
        public static int AnnotationMaxSentences { get; set; }

        public static void Initialize() { }
    }

    public enum KeywordType { Undefined, Referent, Annotation }

    public class KeywordReferent : Referent
    {
        public KeywordType Typ { get; set; }
    }
}

namespace Dratalix.Ner.Keyword.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Mail.Internal
{
    public static class MailLine
    {
        /// <summary>The token starts a service line of a letter ("From:", "Subject:" ...)</summary>
        public static bool IsKeyword(Token t) => false;
    }
}

namespace Dratalix.Ner.Money
{
    public class MoneyAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public class MoneyReferent : Referent
    {
        public double RealValue { get; set; }
    }
}

namespace Dratalix.Ner.Money.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Phone
{
    public class PhoneAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public class PhoneReferent : Referent
    {
    }
}

namespace Dratalix.Ner.Phone.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Titlepage
{
    public class TitlePageAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }
}

namespace Dratalix.Ner.Titlepage.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Uri
{
    public class UriAnalyzer : Analyzer
    {
        public static void Initialize() { }
    }

    public class UriReferent : Referent
    {
    }
}

namespace Dratalix.Ner.Uri.Internal { internal static class NamespaceHolder { } }

namespace Dratalix.Ner.Bank.Internal { internal static class NamespaceHolder { } }
namespace Dratalix.Ner.EpNerCoref.Internal { internal static class NamespaceHolder { } }
namespace Dratalix.Ner.ExtOntology.Internal { internal static class NamespaceHolder { } }
namespace Dratalix.Ner.GoodsServices.Internal { internal static class NamespaceHolder { } }
namespace Dratalix.Ner.NamedEntity.Internal { internal static class NamespaceHolder { } }
namespace Dratalix.Ner.PersonProperty.Internal { internal static class NamespaceHolder { } }
namespace Dratalix.Ner.Structure.Internal { internal static class NamespaceHolder { } }
namespace Dratalix.Ner.ThesisToken.Internal { internal static class NamespaceHolder { } }
namespace Dratalix.Ner.TransportKeyword.Internal { internal static class NamespaceHolder { } }
