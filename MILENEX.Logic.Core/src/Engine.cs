/*
 * Entry point of the engine. Initialize starts the processor service and every analyzer once.
 * Document creation is handed to DocHelper. Rules are built from XML through factories registered
 * by class id: CreateRule finds the factory named by the element's class attribute, loads its
 * config and calls Init. SerializeRule writes the matching rule element, so CreateRule(byte[]) can
 * read it back. Factories must be registered before rules of their class can be created.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace MILENEX.Rule
{
	public class Engine : IMilenexEngine
	{
		/// <summary>
		/// Factories keyed by RuleClassId. The first registration for an id wins.
		/// </summary>
		Dictionary<string, IRuleFactory> m_Factories = new Dictionary<string, IRuleFactory>();

		public string Version { get { return "2.5.6"; } }

		public void Initialize() {
			// Once the processor service reports it is initialized, the whole method does nothing,
			// so the analyzers below are set up only on the first effective call.
			if(Dratalix.Ner.ProcessorService.IsInitialized) return;
			Dratalix.Ner.ProcessorService.Initialize();
			Dratalix.Ner.Money.MoneyAnalyzer.Initialize();
			Dratalix.Ner.Uri.UriAnalyzer.Initialize();
			Dratalix.Ner.Phone.PhoneAnalyzer.Initialize();
			Dratalix.Ner.Measure.MeasureAnalyzer.Initialize();
			Dratalix.Ner.Date.DateAnalyzer.Initialize();
			Dratalix.Ner.Geo.GeoAnalyzer.Initialize();
			Dratalix.Ner.Address.AddressAnalyzer.Initialize();
			Dratalix.Ner.Org.OrganizationAnalyzer.Initialize();
			Dratalix.Ner.Person.PersonAnalyzer.Initialize();
			Dratalix.Ner.Decree.DecreeAnalyzer.Initialize();
			Dratalix.Ner.Booklink.BookLinkAnalyzer.Initialize();
			Dratalix.Ner.Instrument.InstrumentAnalyzer.Initialize();
			Dratalix.Ner.Doc.DocAnalyzer.Initialize();
			Dratalix.Ner.Definition.DefinitionAnalyzer.Initialize();
			Dratalix.Ner.Law.LawAnalyzer.Initialize();
			Dratalix.Ner.Goods.GoodsAnalyzer.Initialize();
			Dratalix.Ner.Titlepage.TitlePageAnalyzer.Initialize();
			Dratalix.Ner.Keyword.KeywordAnalyzer.Initialize();
			// This is a static switch, so it affects every DocCreateResult created afterwards.
			Dratalix.Npa.Doc.DocCreateResult.ManageIndents = false;
		}

		public List<IDocument> CreateDocuments(string fileName, byte[] fileContent = null, AnalysisLevel level = AnalysisLevel.Full, ProgressChangedEventHandler progress = null, bool splitFile = false) {
			return Internal.DocHelper.CreateDocuments(fileName, fileContent, level, progress, splitFile);
		}

		public IDocument CreateDocumentFromText(string text, AnalysisLevel level = AnalysisLevel.Full, ProgressChangedEventHandler progress = null) {
			return Internal.DocHelper.CreateDocumentFromText(text, level, progress);
		}

		public void RegisterRuleFactory(IRuleFactory factory) {
			// A null id throws. A duplicate id returns without replacing the factory already
			// stored.
			if(factory.RuleClassId == null) throw new Exception("Null Id");
			if(m_Factories.ContainsKey(factory.RuleClassId)) return;
			m_Factories.Add(factory.RuleClassId, factory);
		}

		public IEnumerable<IRuleFactory> RuleFactories { get { return m_Factories.Values; } }

		public RuleBase CreateRule(XmlNode xml) {
			// Failure returns null rather than throwing. This covers a missing node, missing
			// attributes or no class attribute, an unknown class id, and a factory that yields no
			// instance.
			if(xml == null || xml.Attributes == null || xml.Attributes["class"] == null) return null;
			IRuleFactory factory;
			if(!m_Factories.TryGetValue(xml.Attributes["class"].Value ?? "", out factory)) return null;
			var rule = factory.CreateRuleInstance();
			if(rule == null) return null;
			// Init runs only after the config has been loaded from the node.
			rule.Config.Deserialize(xml);
			rule.Init();
			return rule;
		}

		public RuleBase CreateRule(byte[] data) {
			if(data == null) return null;
			try {
				string sxml = System.Text.Encoding.UTF8.GetString(data);
				// Removes a leading U+FEFF or U+FFFE byte-order-mark character, which LoadXml
				// would reject as data before the root. An empty array fails at sxml[0], and that
				// exception is rethrown.
				if(sxml[0] == 65279 || sxml[0] == 65534)
					sxml = sxml.Substring(1);
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(sxml);
				// The root element itself must carry the class attribute.
				return CreateRule(doc.DocumentElement);
			}
			catch(Exception ex) {
				throw ex;
			}
		}

		public byte[] SerializeRule(RuleBase rule) {
			StringBuilder sb = new StringBuilder();
			// A writer over a StringBuilder declares utf-16 whatever Encoding says, which is why
			// the declaration is rewritten below.
			using(var xml = XmlWriter.Create(sb, new XmlWriterSettings {
				Encoding = UTF8Encoding.UTF8,
				Indent = true
			})) {
				xml.WriteStartElement("rule");
				// rule.Factory must be set. Its RuleClassId is the key CreateRule later uses to
				// find the factory again.
				xml.WriteAttributeString("class", rule.Factory.RuleClassId);
				rule.Config.Serialize(xml);
				xml.WriteEndElement();
			}
			string sxml = sb.ToString();
			// Makes the declared encoding match the UTF-8 bytes that are returned.
			if(sxml.IndexOf(" encoding=\"utf-16\"") > 0)
				sxml = sxml.Replace(" encoding=\"utf-16\"", " encoding=\"utf-8\"");
			return System.Text.Encoding.UTF8.GetBytes(sxml);
		}
	}
}
