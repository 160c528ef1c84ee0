using System;
using System.Collections.Generic;
using System.Linq;
using LinqToDB;
using LinqToDB.Data;
using MILENEX.Data;
using Version1;
using Xunit;
using static MILENEX.Tests.Loader.LoaderRun;

namespace MILENEX.Tests.Process
{
    [Collection("Loader")]
    public class PostProcessingTests
    {
        static Instance NewInstance(DataConnection db)
        {
            var instance = new Instance { ID = Guid.NewGuid(), ProcessID = Guid.NewGuid(), Create = DateTimeOffset.UtcNow };
            db.Insert(instance);
            return instance;
        }

        static EntityProxy Attr(string typ, string spelling, params int[] area) => new EntityProxy
        {
            Typ = typ,
            Spelling = spelling,
            Areas = area.Length == 0 ? null : new List<EntityArea> { new EntityArea { From = area[0], To = area[1] } }
        };

        static List<InstanceResult> Results(DataConnection db, Instance instance) =>
            db.GetTable<InstanceResult>().LoadWith(c => c.Areas).Where(c => c.InstanceID == instance.ID).ToList();

        [Fact]
        public void EvretixExecuteTurnsTwoDocumentsIntoProxiesWithAttributesAndErrors()
        {
            Guid fileA = Guid.NewGuid(), fileB = Guid.NewGuid();
            var instance = new Instance { ID = Guid.NewGuid(), Files = new List<InstanceFile>
            {
                new InstanceFile { FileID = fileA, File = new File { ID = fileA, FileName = fileA + ".txt", OriginalFileName = "устав.docx" } },
                new InstanceFile { FileID = fileB, File = new File { ID = fileB, FileName = fileB + ".txt", OriginalFileName = "письмо.docx" } }
            } };
            var sofa = new MILENEX.Rule.SourceOfAnalysis();
            var docA = new MILENEX.Rule.Document { Id = "a", FileName = fileA + ".txt", PlainText = "Устав ООО Ромашка, г. Москва" };
            var docB = new MILENEX.Rule.Document { Id = "b", FileName = fileB + ".txt", PlainText = "Письмо ООО Лютик, Г.  МОСКВА" };
            sofa.Documents.AddRange(new[] { docA, docB });
            void Add(MILENEX.Rule.Document doc, string typ, string spelling, int begin)
            {
                var entity = new MILENEX.Rule.Entity { Typ = typ, Spelling = spelling };
                sofa.Entities.Add(entity);
                sofa.Annotations.Add(new MILENEX.Rule.Annotation(null, doc) { Entity = entity, BeginChar = begin, EndChar = begin + spelling.Length, Text = spelling });
            }
            sofa.Annotations.Add(new MILENEX.Rule.Annotation(null, docA) { Typ = MILENEX.Rule.AnnotationType.DocCreator, Text = "Устав найден" });
            Add(docA, "Короткое наименование юр.лица", "ООО Ромашка", 6);
            Add(docA, "Адрес юр.лица", "г. Москва", 19);
            Add(docB, "Короткое наименование юр.лица", "ООО Лютик", 7);
            Add(docB, "Адрес юр.лица", "Г.  МОСКВА ", 18);
            var log = new List<Tuple<string, Dictionary<string, string>>>();

            var proxy = new Evretix.PostProccessing().Execute(sofa, instance, log);

            Assert.Same(log, proxy.Log);
            Assert.Equal(new[] { fileA, fileB }, proxy.Documents.Select(c => c.ID));
            Assert.Equal(new[] { "устав.docx", "письмо.docx" }, proxy.Documents.Select(c => c.FileName));
            Assert.Equal(new[] { "Устав найден", null }, proxy.Documents.Select(c => c.Type));
            Assert.Equal(5, proxy.Annotations.Count);
            Assert.Equal(4, proxy.Entities.Count);
            // The charter gets empty placeholders for the fields it should hold; the letter, of no known type, none.
            var charter = proxy.Documents[0].Attributes;
            Assert.Equal(new[] { "Адрес юр.лица", "Величина уставного капитала", "Короткое наименование юр.лица", "Наименование единоличного исполнительного органа юр.лица", "Полное наименование юр.лица" },
                charter.Select(c => c.Typ).OrderBy(c => c));
            Assert.Equal(new[] { 6, 17 }, charter.Single(c => c.Typ == "Короткое наименование юр.лица").Areas.SelectMany(c => new[] { c.From, c.To }));
            Assert.Equal(2, proxy.Documents[1].Attributes.Count);
            // Values are compared across documents ignoring case and repeated spaces.
            Assert.Equal(new[] { "Короткое наименование юр.лица" }, proxy.Errors.Keys);
            Assert.Equal(new[] { "ООО Ромашка", "ООО Лютик" }, proxy.Errors["Короткое наименование юр.лица"].Select(c => c.Text));
        }

        [Fact]
        public void EvretixAfterExecuteScoresAttributesAgainstStandards()
        {
            Guid fileA = Guid.NewGuid(), fileB = Guid.NewGuid();
            var sofa = new SourceOfAnalysisProxy();
            sofa.Documents.Add(new DocumentProxy { ID = fileA, Attributes = new List<EntityProxy>
            {
                Attr("ИНН", "7701", 10, 20),
                Attr("КПП", "7702", 31, 40),
                Attr("ОГРН", ""),
                new EntityProxy { Typ = "Спецификация", Spelling = "x", Tag = "SPECIFICATION" }
            } });
            sofa.Documents.Add(new DocumentProxy { ID = fileB, Attributes = new List<EntityProxy> { Attr("Адрес", "") } });
            sofa.Documents.Add(new DocumentProxy { ID = Guid.NewGuid(), Attributes = new List<EntityProxy>() });

            using (var db = TestSettings.Open())
            {
                var instance = NewInstance(db);
                db.Insert(new FileStandard { ID = Guid.NewGuid(), FileID = fileA, Type = "ИНН", From = 10, To = 20 });
                db.Insert(new FileStandard { ID = Guid.NewGuid(), FileID = fileA, Type = "КПП", From = 30, To = 40 });

                // A second run replaces the results of the first.
                new Evretix.PostProccessing().AfterExecute(db, instance, sofa, new List<string>());
                new Evretix.PostProccessing().AfterExecute(db, instance, sofa, new List<string>());

                var results = Results(db, instance);
                Assert.Equal(new[] { "Адрес:100", "ИНН:100", "КПП:0", "ОГРН:100" }, results.Select(c => c.Type + ":" + c.Score).OrderBy(c => c));
                Assert.Equal(new[] { 10, 20 }, results.Single(c => c.Type == "ИНН").Areas.SelectMany(c => new[] { c.From.Value, c.To.Value }));
                Assert.Empty(results.Single(c => c.Type == "Адрес").Areas);
                // File A scores 200 / 3 = 66, file B 100: the instance gets (66 + 100) / 2.
                Assert.Equal(83, db.GetTable<Instance>().Single(c => c.ID == instance.ID).Score);
            }
        }

        [Fact]
        public void EvtezoAfterExecuteFillsEveryListedAttributeOnce()
        {
            var fileId = Guid.NewGuid();
            var doc = new DocumentProxy { ID = fileId, Attributes = new List<EntityProxy> { Attr("ИНН", "7701", 5, 9), Attr("инн", "дубль") } };
            var sofa = new SourceOfAnalysisProxy();
            sofa.Documents.Add(doc);
            var post = new Evtezo.PostProccessing();

            using (var db = TestSettings.Open())
            {
                var instance = NewInstance(db);
                db.Insert(new FileStandard { ID = Guid.NewGuid(), FileID = fileId, Type = "ИНН", From = 5, To = 9 });

                post.AfterExecute(db, instance, sofa, new List<string>());

                Assert.Equal(post.Attributes.OrderBy(c => c), doc.Attributes.Select(c => c.Typ).OrderBy(c => c));
                var results = Results(db, instance);
                Assert.Equal(post.Attributes.Length, results.Count);
                Assert.Equal("7701", results.Single(c => c.Type == "ИНН").Value);
                Assert.All(results, c => Assert.Equal(100, c.Score));
                Assert.Equal(100, db.GetTable<Instance>().Single(c => c.ID == instance.ID).Score);
            }
        }
    
        [Fact]
        public void AddRuleOnEvtezoRegistersItsPostProcessing()
        {
            var file = new RuleFile { ID = Guid.NewGuid(), FileName = "Evtezo.dll", Create = DateTimeOffset.Now };
            using (var db = TestSettings.Open())
                db.Insert(file);
            System.IO.File.Copy(System.IO.Path.Combine(AppContext.BaseDirectory, "Evtezo.dll"), System.IO.Path.Combine(ModulePath, file.ID + ".dll"));

            Ok("AddRule", file.ID.ToString());

            using (var db = TestSettings.Open())
            {
                var post = db.GetTable<PostProcessing>().LoadWith(c => c.Type).Single(c => c.RuleFileID == file.ID);
                Assert.Equal("Evtezo.PostProccessing", post.Name);
                Assert.Equal("Evtezo.PostProccessing", post.Type.FullName);
                Assert.Empty(db.GetTable<MILENEX.Data.Rule>().Where(c => c.RuleFileID == file.ID));
            }
        }
    }
}
