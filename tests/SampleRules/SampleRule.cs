using System;
using System.Collections.Generic;
using System.Xml;
using LinqToDB.Data;
using MILENEX.Data;
using MILENEX.Process.Core;
using MILENEX.Rule;
using MILENEX.Rule.Migration;

namespace SampleRules
{
    /// <summary>
    /// Test input of the Loader's rule jobs, built twice: without V2 it is version 1, with V2 it is
    /// version 2, whose migration renames Word to Caption and adds Limit.
    /// </summary>
    public class SampleRule : RuleBase
    {
        public override IRuleFactory Factory { get; } = new SampleFactory();

        public override RuleConfigBase Config { get; } = new SampleConfig();
    }

    public class SampleFactory : IRuleFactory
    {
        public string Title => "Образец";

        public string Description => "Ищет слова из списка";

        public string RuleClassId => "SampleRules.SampleRule";

        public RuleBase CreateRuleInstance() => new SampleRule();
    }

    /// <summary>
    /// An interface, which a rule library may hold beside its classes.
    /// </summary>
    public interface ISampleWords
    {
    }

    public class SampleConfig : RuleConfigBase
    {
#if V2
        public string Caption = "договор";

        public int Limit = 5;
#else
        public string Word = "договор";
#endif

        public List<string> Words = new List<string>();

        public override List<string> Aspects => new List<string> { "sample" };

        public override void Serialize(XmlWriter xml)
        {
            base.Serialize(xml);
#if V2
            xml.WriteElementString("caption", Caption);
            xml.WriteElementString("limit", Limit.ToString());
#else
            xml.WriteElementString("word", Word);
#endif
            foreach (var w in Words)
                xml.WriteElementString("item", w);
        }

        public override void Deserialize(XmlNode xml)
        {
            base.Deserialize(xml);
            foreach (XmlNode x in xml.ChildNodes)
                if (x.LocalName == "item")
                    Words.Add(x.InnerText);
#if V2
                else if (x.LocalName == "caption")
                    Caption = x.InnerText;
                else if (x.LocalName == "limit")
                    Limit = int.Parse(x.InnerText);
#else
                else if (x.LocalName == "word")
                    Word = x.InnerText;
#endif
        }
    }

    public class SampleMigration : BaseMigration
    {
        public override string GetRuleName() => "SampleRules.SampleRule";
#if V2
        public override long GetVersion() => 2;

        public override void Apply()
        {
            RenameConfig("Caption", "Word");
            AddConfig("Limit", typeof(int), 5);
        }

        public override void Revert()
        {
            RenameConfig("Word", "Caption");
            DeleteConfig("Limit");
        }
#else
        public override long GetVersion() => 1;

        public override void Apply()
        {
            AddConfig("Word", typeof(string), "договор");
            AddSourceConfig("Words");
        }

        public override void Revert()
        {
            DeleteConfig("Word");
            DeleteConfig("Words");
        }
#endif
    }

    public class SamplePostProcessing : BasePostProccessing<ISourceOfAnalysis>
    {
        public override ISourceOfAnalysis Execute(ISourceOfAnalysis sofa, Instance instance, List<Tuple<string, Dictionary<string, string>>> log) => sofa;

        public override void AfterExecute(DataConnection d, Instance instance, ISourceOfAnalysis sofaProxy, List<string> exclude)
        {
        }
    }
}
