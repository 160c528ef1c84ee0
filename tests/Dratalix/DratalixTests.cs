using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Dratalix.Compare;
using Dratalix.Goods;
using Dratalix.Npa.Compare;
using Dratalix.Npa.Constructor.Internal;
using Dratalix.Npa.Doc;
using Dratalix.Npa.LawUnits;
using Dratalix.Npa.Similar.Internal;
using Dratalix.Util;
using Dratalix.Util.Repository;
using Xunit;

namespace MILENEX.Tests.Dratalix
{
    /// <summary>
    /// Document creation, its binary round trip, the file-backed id table, and what Dratalix writes
    /// (sentence XML, MHT from a template, the HTML of a comparison), through Dratalix's own classes
    /// over the engine stand-in. DocCreateResult's switches are static, so these run in one
    /// collection.
    /// </summary>
    [Collection("Dratalix")]
    public class DratalixTests
    {
        const string Title = "ПОЛОЖЕНИЕ О ПОРЯДКЕ ХРАНЕНИЯ ДОКУМЕНТОВ";
        static readonly string[] Items = {
            "1. Документы хранятся в архиве организации.",
            "2. Срок хранения документов составляет пять лет.",
            "3. Уничтожение документов оформляется актом." };
        static readonly string Text = Title + "\n" + string.Join("\n", Items);

        static List<DocPart> Numbered(DocPart dp, List<DocPart> res = null)
        {
            res = res ?? new List<DocPart>();
            if (dp.Number != null)
                res.Add(dp);
            foreach (DocPart ch in dp.Children)
                Numbered(ch, res);
            return res;
        }

        static DocCreateResult CreateFromText()
        {
            DocCreateResult.UseThreading = false;
            DocCreateResult res = new DocCreateResult();
            Assert.True(res.CreateFromText(Text), res.ErrDescription);
            return res;
        }

        /// <summary>
        /// Each numbered paragraph becomes a part over its own paragraph, in text order, which the
        /// searches by position, id and path then find.
        /// </summary>
        [Fact]
        public void CreateFromTextGivesTextAndNumberedStructure()
        {
            DocumentEx doc = CreateFromText().Doc;
            Assert.Equal(Text, doc.Text);
            Assert.NotNull(doc.Structure);
            List<DocPart> parts = Numbered(doc.Structure);
            Assert.Equal(new[] { "1", "2", "3" }, parts.Select(p => p.Number));
            for (int i = 0; i < parts.Count; i++)
            {
                Assert.Equal(Text.IndexOf(Items[i]), parts[i].BeginChar);
                Assert.Equal(Text.IndexOf(Items[i]) + Items[i].Length - 1, parts[i].EndChar);
            }
            DocPart second = parts[1];
            Assert.Contains("Срок хранения документов составляет пять лет.", second.ExtractText(doc.Text, "\n"));
            Assert.Same(second, doc.Structure.FindByPos(Text.IndexOf("пять")));
            Assert.Null(doc.Structure.FindByPos(Text.Length + 10));
            Assert.Same(second, doc.Structure.Find(second.Id));
            Assert.Same(second, doc.Structure.Find(new List<DocPartBase> { new DocPartBase() { Typ = second.Typ, Number = "2" } }, null, 0));
        }

        /// <summary>
        /// A windows-1251 text file with CR LF line ends, and an XML file wrapping the text in
        /// base64 content, give the same text, with "\n" line ends, and the same structure as the
        /// text itself.
        /// </summary>
        [Theory]
        [InlineData(".txt")]
        [InlineData(".xml")]
        public void CreateFromFileReadsText(string ext)
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ext);
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            byte[] body = Encoding.GetEncoding(1251).GetBytes(Text.Replace("\n", "\r\n"));
            if (ext == ".xml")
                body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><doc><content>" + Convert.ToBase64String(body) + "</content></doc>");
            File.WriteAllBytes(file, body);
            try
            {
                DocCreateResult.UseThreading = false;
                DocCreateResult res = new DocCreateResult();
                Assert.True(res.Create(file), res.ErrDescription);
                Assert.Equal(Text, res.Doc.Text.TrimEnd('\n'));
                Assert.Equal(ext, res.Doc.BodyFileExtention);
                Assert.Equal(new[] { "1", "2", "3" }, Numbered(res.Doc.Structure).Select(p => p.Number));
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// A multi-document file whose second document starts right after a newline, just past
        /// the first 100,000-byte read, gives both documents.
        /// </summary>
        [Fact]
        public void ConsultantFileFindsDocumentAtReadBoundary()
        {
            string text = "{\\rtf1\\ansi\\titlepg\nНазвание документа\\par\nПервый\\par\n";
            text += new string(' ', 100000 - "Название документа".Length - 1 - text.Length) + "\nНазвание документа\\par\nВторой\\par\n}";
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            ConsultantFile cf = new ConsultantFile();
            Assert.True(cf.Open(new MemoryStream(Encoding.GetEncoding(1251).GetBytes(text))));
            Assert.Equal(2, cf.DocumentsCount);
        }

        /// <summary>
        /// SerializeToBin and DeseralizeBin give back the text, the structure with its anchors
        /// linked again to the Unitext items, the Unitext tree and the creation result.
        /// </summary>
        [Fact]
        public void BinaryRoundTripGivesSameDocument()
        {
            DocCreateResult res = CreateFromText();
            res.FileName = "положение.txt";
            byte[] bin = res.Doc.SerializeToBin(res);
            DocumentEx doc = new DocumentEx();
            DocCreateResult res2 = new DocCreateResult();
            doc.DeseralizeBin(bin, res2);
            Assert.Equal(res.Doc.Text, doc.Text);
            Assert.Equal(res.Doc.Serialize(), doc.Serialize());
            Assert.Equal(res.Doc.Structure.Serialize(), doc.Structure.Serialize());
            Assert.Equal(res.Doc.UDoc.GetPlaintextString(null), doc.UDoc.GetPlaintextString(null));
            Assert.Equal("положение.txt", res2.FileName);
            List<DocPart> parts = Numbered(doc.Structure);
            Assert.Equal(new[] { "1", "2", "3" }, parts.Select(p => p.Number));
            Assert.Same(parts[1], parts[1].Parent.Children.Find(p => p.Number == "2"));
            foreach (DocPart p in parts.Where(p => p.ExtAnchor != null))
                Assert.Equal(p.ExtAnchor, p.UniItem.Id);
        }

        /// <summary>
        /// Sentences written by SerializeBin are read back by DeserializeBin.
        /// </summary>
        [Fact]
        public void LawSentencesRoundTrip()
        {
            LawSentence s = new LawSentence() { Text = Items[1], DocId = 7, PartId = "п.2", BeginChar = 5, EndChar = 52 };
            List<LawSentence> back = LawSentence.DeserializeBin(LawSentence.SerializeBin(new List<LawSentence> { s }));
            Assert.Single(back);
            Assert.Equal(s.SerializeString(), back[0].SerializeString());
        }

        /// <summary>
        /// GenerateMht fills the placeholders of the template's html part and leaves the rest of
        /// the message as it was.
        /// </summary>
        [Fact]
        public void GenerateMhtFillsTemplate()
        {
            string templ = "MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"----=_NextPart_01\"\r\n\r\n" +
                "------=_NextPart_01\r\nContent-Transfer-Encoding: 8bit\r\nContent-Type: text/html; charset=\"utf-8\"\r\n\r\n" +
                "<html><body><p>Покупатель: [ПОКУПАТЕЛЬ], срок: [СРОК] дней.</p></body></html>\r\n\r\n------=_NextPart_01--\r\n";
            byte[] res = TemplatesHelper.GenerateMht(Encoding.UTF8.GetBytes(templ),
                new Dictionary<string, string>() { { "ПОКУПАТЕЛЬ", "ООО Ромашка" }, { "СРОК", "30" } });
            Assert.Equal(templ.Replace("[ПОКУПАТЕЛЬ]", "ООО Ромашка").Replace("[СРОК]", "30"), Encoding.UTF8.GetString(res));
        }

        /// <summary>
        /// GenerateMht repeats a numbered table row once per row of data.
        /// </summary>
        [Fact]
        public void GenerateMhtFillsTableRows()
        {
            string templ = "MIME-Version: 1.0\r\nContent-Type: multipart/related; boundary=\"----=_NextPart_01\"\r\n\r\n" +
                "------=_NextPart_01\r\nContent-Transfer-Encoding: 8bit\r\nContent-Type: text/html; charset=\"utf-8\"\r\n\r\n" +
                "<html><body><table><tr><td>[НОМЕР]</td><td>[ТОВАР]</td></tr></table></body></html>\r\n\r\n------=_NextPart_01--\r\n";
            byte[] res = TemplatesHelper.GenerateMht(Encoding.UTF8.GetBytes(templ), new Dictionary<string, string>(),
                new List<Dictionary<string, string>>() { new Dictionary<string, string>() { { "ТОВАР", "Стол" } }, new Dictionary<string, string>() { { "ТОВАР", "Стул" } } });
            Assert.Equal(templ.Replace("<tr><td>[НОМЕР]</td><td>[ТОВАР]</td></tr>", "<tr><td>1</td><td>Стол</td></tr>\r\n<tr><td>2</td><td>Стул</td></tr>"), Encoding.UTF8.GetString(res));
        }

        /// <summary>
        /// The HTML of a comparison marks the changed run on both sides, with the other version's
        /// text beside it.
        /// </summary>
        [Fact]
        public void ComparatorHtmlMarksChangedRuns()
        {
            DocumentEx doc1 = CreateFromText().Doc;
            DocCreateResult res2 = new DocCreateResult();
            Assert.True(res2.CreateFromText(Text.Replace("пять", "три")), res2.ErrDescription);
            DocComparator cmp = new DocComparator(doc1, res2.Doc);
            Assert.NotEmpty(cmp.DifItems);
            StringBuilder html = new StringBuilder();
            cmp.GenerateHtmlTable(html);
            Assert.Contains("<span id=\"diff1_1\" style=\"background:yellow;\">", html.ToString());
            Assert.Contains("<span id=\"diff2_1\" style=\"background:yellow;\">", html.ToString());
            Assert.Contains("<span style=\"background:cyan;\">☞три", html.ToString());
        }

        /// <summary>
        /// The HTML of a goods set shows each file's name as text, in its heading and in its error
        /// box.
        /// </summary>
        [Fact]
        public void GoodsHtmlShowsFileNamesAsText()
        {
            GoodDocsSet set = GoodDocsSet.Create(new Dictionary<string, byte[]>() {
                { "Рога & копыта.txt", Encoding.UTF8.GetBytes(Text) }, { "счёт & акт.bin", new byte[] { 0, 1, 2 } } });
            StringBuilder html = new StringBuilder();
            set.GenerateHtml(html);
            Assert.Contains(": Рога &amp; копыта.txt</h1>", html.ToString());
            Assert.Contains("<b>Файл 'счёт &amp; акт.bin'</b>", html.ToString());
        }

        /// <summary>
        /// Text added at the end of the second version is a difference too.
        /// </summary>
        [Fact]
        public void ComparatorFindsTextAddedAtEnd()
        {
            DocumentEx doc1 = CreateFromText().Doc;
            DocCreateResult res2 = new DocCreateResult();
            Assert.True(res2.CreateFromText(Text + "\n4. Акт хранится в деле."), res2.ErrDescription);
            DocComparator cmp = new DocComparator(doc1, res2.Doc);
            Assert.Contains(cmp.DifItems, d => d.Text1 == "" && d.Text2.Trim() == "4. Акт хранится в деле.");
        }

        /// <summary>
        /// A block whose items skip a page keeps the items' pages through its serialization.
        /// </summary>
        [Fact]
        public void TextBlocksKeepPagesThatAreSkipped()
        {
            TextBlock block = new TextBlock(null);
            block.Items.Add(new TextItem() { Term = "СРОК", Page = 1 });
            block.Items.Add(new TextItem() { Term = "ХРАНЕНИЯ", Page = 3 });
            TextBlock back = TextBlock.Deserialize(TextBlock.Serialize(new List<TextBlock> { block }), null, null).Single();
            Assert.Equal(new[] { 1, 3 }, back.Items.Select(i => i.Page));
            Assert.Equal(3, back.PageEnd);
        }

        /// <summary>
        /// A publication that was not found is listed with what is known of it.
        /// </summary>
        [Fact]
        public void PublicSourcesListShowsSourceNotFound()
        {
            NotfoundPublicSources src = new NotfoundPublicSources();
            Assert.Equal(src.ToString(), PublicSource.ToStringList(new List<PublicSource> { src }, false));
            Assert.StartsWith("Не найден - ", src.ToString());
        }

        class Repository : IRepository
        {
            public string BaseDir { get; set; }
        }

        /// <summary>
        /// Ids written to the table come back after it is reopened; a removed id stays removed and
        /// its key is not given again.
        /// </summary>
        [Fact]
        public void TextIdTableIsReadBackAfterReopening()
        {
            Repository rep = new Repository() { BaseDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) };
            Directory.CreateDirectory(rep.BaseDir);
            try
            {
                TextIdTable ids = new TextIdTable(rep);
                Assert.Equal(1, ids.GetIntIdByExtId("док-1", true));
                Assert.Equal(2, ids.GetIntIdByExtId("док-2", true));
                Assert.Equal(3, ids.GetIntIdByExtId("док-12", true));
                Assert.Equal(1, ids.GetIntIdByExtId("док-1", true));
                ids.DelExtId("док-2");
                ids._Close();

                ids = new TextIdTable(rep);
                Assert.Equal(2, ids.Count);
                Assert.Equal(1, ids.GetIntIdByExtId("док-1", false));
                Assert.Equal(0, ids.GetIntIdByExtId("док-2", false));
                Assert.Equal("док-12", ids.GetExtIdByIntId(3));
                Assert.Null(ids.GetExtIdByIntId(2));
                Assert.Equal(4, ids.GetIntIdByExtId("док-2", true));
                ids._Close();
            }
            finally
            {
                Directory.Delete(rep.BaseDir, true);
            }
        }

        /// <summary>
        /// After an id is deleted from an entry, the ids left and the one added later keep their
        /// own coefficients.
        /// </summary>
        [Fact]
        public void SimDictKeepsCoefficientsAfterDelete()
        {
            SimDict dict = new SimDict();
            dict.AddItem("закон", 1, 0.5f);
            dict.AddItem("закон", 2, 0.25f);
            dict.Del(1);
            dict.AddItem("закон", 3, 0.75f);
            SimDictNode node = dict.Find("закон");
            Assert.Equal(new[] { 2, 3 }, node.Texts);
            Assert.Equal(new[] { 0.25f, 0.75f }, node.Coefs);
        }

        class DateTable : DateIndexTable
        {
            public DateTable(IRepository rep, string name) : base(rep, name) { }
            public int Key(DateTime dt) { return CalcKey(dt, false); }
        }

        /// <summary>
        /// Two date tables each key from their own first date.
        /// </summary>
        [Fact]
        public void DateTablesKeyFromOwnMinimumDate()
        {
            Repository rep = new Repository() { BaseDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) };
            Directory.CreateDirectory(rep.BaseDir);
            try
            {
                Assert.Equal(1, new DateTable(rep, "a").Key(new DateTime(2020, 1, 10)));
                DateTable b = new DateTable(rep, "b");
                Assert.Equal(1, b.Key(new DateTime(2021, 5, 1)));
                Assert.Equal(new DateTime(2021, 5, 1), b.GetDateById(1));
            }
            finally
            {
                Directory.Delete(rep.BaseDir, true);
            }
        }
    }
}
