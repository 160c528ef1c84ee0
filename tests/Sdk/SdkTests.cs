using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Dratalix.Unitext;
using MILENEX.Rule;
using MILENEX.Rule.Autotests;
using Xunit;
using Annotation = MILENEX.Rule.Annotation;
using Document = MILENEX.Rule.Document;

namespace MILENEX.Tests.Sdk
{
    /// <summary>
    /// A rule as users write one: it marks the word of its "word" property with a warning.
    /// </summary>
    public class WordRule : RuleBase
    {
        public override IRuleFactory Factory { get; } = new WordFactory();

        public override RuleConfigBase Config { get; } = new RuleConfigBase();

        public override void Process(ISourceOfAnalysis sofa, ProgressChangedEventHandler progress = null)
        {
            var doc = sofa.Documents[0];
            int i = doc.PlainText.IndexOf(Config.Properties["word"]);
            sofa.Annotations.Add(new Annotation(this, doc) { Typ = AnnotationType.Warning, BeginChar = i, EndChar = i + Config.Properties["word"].Length - 1, Text = "проверьте срок" });
        }
    }

    public class WordFactory : IRuleFactory
    {
        public string Title => "Слово";

        public string Description => "Помечает слово";

        public string RuleClassId => "Tests.WordRule";

        public RuleBase CreateRuleInstance() => new WordRule();
    }

    /// <summary>
    /// The SDK's engine jobs, through MILENEX.Logic.Core's own classes with the engine set as the Loader sets it.
    /// Documents are built by Dratalix, whose switches are static, so these run in its collection.
    /// </summary>
    [Collection("Dratalix")]
    public class SdkTests
    {
        const string Text = "1. Арендатор вносит арендную плату не позднее пятого числа каждого месяца на расчётный счёт арендодателя.\n2. Срок аренды составляет один год с даты подписания договора и продлевается по соглашению сторон.";

        const string RuleXml = "<rule class=\"Tests.WordRule\"><title>Срок</title><version>3</version><testMode>true</testMode><property name=\"word\" value=\"один год\"/></rule>";

        public SdkTests()
        {
            SdkGlobal.Engine = new MILENEX.Rule.Engine();
            SdkGlobal.Engine.Initialize();
        }

        static string TextId(string text) => "text" + (text.Sum(c => (long)c) + ((long)text.Length << 16));

        static Document FromText() => (Document)SdkGlobal.Engine.CreateDocumentFromText(Text);

        /// <summary>
        /// A text of two paragraphs gives a document of that text whose id, computed from the
        /// text, its Unitext takes too, and whose INSTRUMENT entity becomes NpaDetail.
        /// </summary>
        [Fact]
        public void CreateDocumentFromTextGivesTextAndItsId()
        {
            Document doc = FromText();
            Assert.Null(doc.ErrorMessage);
            Assert.Equal(Text, doc.PlainText);
            Assert.Equal(TextId(Text), doc.Id);
            Assert.Equal(doc.Id, doc.UniText.Id);
            Assert.NotNull(doc.NpaDetail);
        }

        /// <summary>
        /// A text file gives one document of its text; a binary file gives one document with the
        /// error that the document build sets, and no text or id.
        /// </summary>
        [Fact]
        public void CreateDocumentsReadsATextFileAndReportsAnUnreadableOne()
        {
            string txt = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            File.WriteAllText(txt, Text);
            File.WriteAllBytes(bin, new byte[] { 0x50, 0x4B, 3, 4, 0, 0, 1, 2 });
            try
            {
                var doc = (Document)Assert.Single(SdkGlobal.Engine.CreateDocuments(txt));
                Assert.Null(doc.ErrorMessage);
                Assert.Equal(txt, doc.FileName);
                Assert.Equal(Text, doc.PlainText);
                Assert.Equal(TextId(doc.PlainText), doc.Id);

                var bad = (Document)Assert.Single(SdkGlobal.Engine.CreateDocuments(bin));
                Assert.Equal("Формат файла не поддерживается: читаются только текстовые файлы", bad.ErrorMessage);
                Assert.Null(bad.Id);
                Assert.Null(bad.PlainText);
            }
            finally
            {
                File.Delete(txt);
                File.Delete(bin);
            }
        }

        /// <summary>
        /// A registered factory makes the rule from an XML node and from bytes with a byte order
        /// mark; SerializeRule writes UTF-8 that CreateRule reads back into the same configuration.
        /// A class no factory knows gives null.
        /// </summary>
        [Fact]
        public void RulesAreCreatedFromXmlAndBytesAndSerializedBack()
        {
            SdkGlobal.Engine.RegisterRuleFactory(new WordFactory());
            var xml = new XmlDocument();
            xml.LoadXml(RuleXml);
            RuleBase fromXml = SdkGlobal.Engine.CreateRule(xml.DocumentElement);
            RuleBase fromBytes = SdkGlobal.Engine.CreateRule(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(RuleXml)).ToArray());
            foreach (RuleBase rule in new[] { fromXml, fromBytes })
            {
                Assert.IsType<WordRule>(rule);
                Assert.Equal("Срок", rule.Config.Title);
                Assert.Equal("3", rule.Config.Version);
                Assert.True(rule.Config.TestMode);
                Assert.Equal("один год", rule.Config.Properties["word"]);
            }

            byte[] data = SdkGlobal.Engine.SerializeRule(fromXml);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", Encoding.UTF8.GetString(data));
            RuleBase back = SdkGlobal.Engine.CreateRule(data);
            Assert.Equal(data, SdkGlobal.Engine.SerializeRule(back));

            Assert.Null(SdkGlobal.Engine.CreateRule(Encoding.UTF8.GetBytes("<rule class=\"Tests.Other\"/>")));
        }

        static Annotation Note(Document doc, AnnotationType typ, string word, string text, int length = 0)
        {
            int i = doc.PlainText.IndexOf(word);
            return new Annotation(null, doc) { Typ = typ, BeginChar = i, EndChar = i + (length > 0 ? length : word.Length) - 1, Text = text };
        }

        /// <summary>
        /// Texts are trimmed, capitalized and closed with a period when they end in a letter; two
        /// notes of one type on one span merge into the first, their texts joined and the
        /// correction taken; a duplicate entity is dropped for the kept one, and a TECHONLY note
        /// overlapping another note of that entity goes. The notes left are placed in the document.
        /// </summary>
        [Fact]
        public void EndProcessCorrectsAndMergesAnnotations()
        {
            Document doc = FromText();
            var sofa = new SourceOfAnalysis();
            sofa.Documents.Add(doc);
            var entity = new Entity { Typ = "срок", Spelling = "один год" };
            var twin = new Entity { Typ = "срок", Spelling = "один год" };
            sofa.Entities.AddRange(new[] { entity, twin });
            var first = Note(doc, AnnotationType.Warning, "один год", " проверьте срок ");
            var second = Note(doc, AnnotationType.Warning, "один год", "укажите дату");
            second.CorrectText = "два года";
            var question = Note(doc, AnnotationType.Info, "пятого", "верно ли?");
            var tech = Note(doc, AnnotationType.TECHONLY, "Срок аренды", null, 4);
            tech.Entity = entity;
            var mark = Note(doc, AnnotationType.Entity, "Срок аренды", null);
            mark.Entity = twin;
            sofa.Annotations.AddRange(new[] { first, second, question, tech, mark });

            sofa.EndProcess();

            Assert.Same(entity, Assert.Single(sofa.Entities));
            Assert.Equal(new[] { question, mark, first }, sofa.Annotations);
            Assert.Equal("Верно ли?", question.Text);
            Assert.Equal("Проверьте срок. Укажите дату.", first.Text);
            Assert.Equal("два года", first.CorrectText);
            Assert.Equal(AnnotationType.Warning, first.Typ);
            Assert.Same(entity, mark.Entity);
            Assert.Equal("один год", mark.Text);
            Assert.All(sofa.Annotations, a => Assert.True(a.Embedded && a.DocId == doc.Id));
        }

        static SourceOfAnalysis Analysed(out Document doc)
        {
            doc = FromText();
            var sofa = new SourceOfAnalysis();
            sofa.Documents.Add(doc);
            sofa.Entities.Add(new Entity { Typ = "срок", Spelling = "один год" });
            var first = Note(doc, AnnotationType.Warning, "один год", "проверьте срок");
            first.Entity = sofa.Entities[0];
            first.Properties["expert"] = "ivanov";
            var second = Note(doc, AnnotationType.Entity, "Срок аренды", null);
            second.Entity = sofa.Entities[0];
            sofa.Annotations.AddRange(new[] { first, second });
            sofa.EndProcess();
            return sofa;
        }

        /// <summary>
        /// The HTML holds the text with each note's span wrapped in its highlight; a note added
        /// later is placed in it, one on a document outside the sofa refused, and a removed note's
        /// highlight is gone.
        /// </summary>
        [Fact]
        public void GenerateHtmlHoldsTheAnnotatedText()
        {
            SourceOfAnalysis sofa = Analysed(out Document doc);
            var added = Note(doc, AnnotationType.Error, "арендную плату", "укажите сумму");
            Assert.True(sofa.AddAnnotation(added));
            Assert.False(sofa.AddAnnotation(Note(FromText(), AnnotationType.Error, "плату", "x")));
            Annotation mark = sofa.Annotations[0], warning = sofa.Annotations[1];
            var html = new StringBuilder();
            sofa.GenerateHtml(html);

            Assert.Matches($"title=\"срок: один год\" id=\"{mark.Id}\" annotationid=\"{mark.Id}\"><span[^>]*>Срок аренды</span></span><a href=\"#{warning.Id}\" title=\"Следующее вхождение\">", html.ToString());
            Assert.Matches($"<span style=\"background:yellow;font-variant:italic;\" id=\"{warning.Id}\" annotationid=\"{warning.Id}\"><span[^>]*>один год</span>\\s*<img title=\"Проверьте срок.\"", html.ToString());
            Assert.Matches($"<span style=\"background:lightpink;font-variant:italic;\" id=\"{added.Id}\" annotationid=\"{added.Id}\"><span[^>]*>арендную плату</span>", html.ToString());

            Assert.True(sofa.RemoveAnnotation(added));
            html.Clear();
            sofa.GenerateHtml(html);
            Assert.DoesNotContain(added.Id, html.ToString());
            Assert.Contains("арендную плату", html.ToString());
        }

        /// <summary>
        /// SerializeBin and DeserializeBin give back the documents, the entities and the notes,
        /// these linked again to their document, entity, neighbours and containers in the text.
        /// </summary>
        [Fact]
        public void SerializeBinGivesTheSameDocumentsAndAnnotationsBack()
        {
            SourceOfAnalysis sofa = Analysed(out Document doc);
            var back = new SourceOfAnalysis();
            back.DeserializeBin(sofa.SerializeBin());

            var bdoc = (Document)Assert.Single(back.Documents);
            Assert.Equal(doc.Id, bdoc.Id);
            Assert.Equal(doc.PlainText, bdoc.PlainText);
            Assert.Equal(sofa.Entities[0].Id, Assert.Single(back.Entities).Id);
            Assert.Equal(sofa.Annotations.Select(a => (a.Id, a.Typ, a.BeginChar, a.EndChar, a.Text, a.HtmlIconPlace)), back.Annotations.Select(a => (a.Id, a.Typ, a.BeginChar, a.EndChar, a.Text, a.HtmlIconPlace)));
            Assert.All(back.Annotations, a => Assert.Same(bdoc, a.Doc));
            Assert.All(back.Annotations, a => Assert.Same(back.Entities[0], a.Entity));
            Assert.Same(back.Annotations[1], back.Annotations[0].Next);
            Assert.Same(back.Annotations[0], back.Annotations[1].Prev);
            Assert.Equal("ivanov", back.Annotations[1].Properties["expert"]);
            var items = new List<UnitextItem>();
            bdoc.UniText.GetAllItems(items, 0);
            Assert.Equal(back.Annotations, items.OfType<UnitextContainer>().Where(c => c.Typ == UnitextContainerType.USERDATA).Select(c => c.UserData));
        }

        /// <summary>
        /// An autotest saved with its rule, document and etalons is loaded back by Process, which
        /// runs the rule over the document: the etalon that the rule finds pairs with its note, the
        /// other is reported as not found.
        /// </summary>
        [Fact]
        public void AutotestIsSavedLoadedAndReportsADifference()
        {
            SdkGlobal.Engine.RegisterRuleFactory(new WordFactory());
            var xml = new XmlDocument();
            xml.LoadXml(RuleXml);
            var test = new Autotest();
            test.Rules.Add(SdkGlobal.Engine.CreateRule(xml.DocumentElement));
            Document doc = FromText();
            test.Sofa.Documents.Add(doc);
            var found = Note(doc, AnnotationType.Warning, "один год", "Проверьте срок.");
            found.Properties["word"] = "один год";
            var missing = Note(doc, AnnotationType.Error, "пятого числа", "Укажите дату.");
            test.EtalonAnnotations.AddRange(new[] { found, missing });
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                test.SaveToFile(file);
                var loaded = new Autotest() { FileName = file };
                loaded.Process();

                Assert.Equal(AutotestResult.Error, loaded.Result);
                Assert.Equal("Не найдено 1 аннотаций", loaded.ErrorMessage);
                Assert.Equal("Срок", Assert.Single(loaded.Rules).Config.Title);
                Assert.Collection(loaded.AnnoResultList,
                    l => Assert.True(l.Etalon.Id == missing.Id && l.Real == null),
                    l =>
                    {
                        Assert.Equal(found.Id, l.Etalon.Id);
                        Assert.Same(loaded.Sofa.Documents[0], l.Real.Doc);
                        Assert.True(l.IsOK);
                    });
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
