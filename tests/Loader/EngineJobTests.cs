using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using LinqToDB;
using MILENEX.Data;
using MILENEX.Rule;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using Xunit;
using Annotation = MILENEX.Rule.Annotation;
using static MILENEX.Tests.Loader.LoaderRun;

namespace MILENEX.Tests.Loader
{
    /// <summary>
    /// The jobs that go through the engine: GeneratePlainText, LoadSDK and ExecuteSofa.
    /// </summary>
    [Collection("Loader")]
    public class EngineJobTests
    {
        [Fact]
        public void GeneratePlainTextStoresTheTextOfAFile()
        {
            var file = new MILENEX.Data.File { ID = Guid.NewGuid(), FileName = Guid.NewGuid() + ".txt", OriginalFileName = "договор.txt", Status = "new" };
            System.IO.File.WriteAllText(Path.Combine(FilePath, file.FileName), "Договор аренды склада.\nСрок: один год.");
            using (var db = TestSettings.Open())
                db.Insert(file);

            Ok("GeneratePlainText", file.ID.ToString());

            using (var db = TestSettings.Open())
            {
                var stored = db.GetTable<MILENEX.Data.File>().Single(c => c.ID == file.ID);
                Assert.Contains("Договор аренды склада.", stored.Data);
                Assert.Contains("Срок: один год.", stored.Data);
                Assert.Equal("finish", stored.Status);
            }
        }

        static SDKFile UploadSdk()
        {
            var sdk = new SDKFile { ID = Guid.NewGuid(), FileName = Guid.NewGuid() + ".zip", OriginalFileName = "sdk.zip", UploadDate = DateTime.Now, Version = "" };
            using (var zip = ZipFile.Open(Path.Combine(ModulePath, sdk.FileName), ZipArchiveMode.Create))
                zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "MILENEX.Logic.Core.dll"), "MILENEX.Logic.Core.dll");
            using (var db = TestSettings.Open())
                db.Insert(sdk);
            return sdk;
        }

        [Fact]
        public void LoadSdkRecordsTheEngineVersionAndDropsADuplicate()
        {
            var version = new MILENEX.Rule.Engine().Version;
            using (var db = TestSettings.Open())
                db.GetTable<SDKFile>().Where(c => c.Version == version).Delete();
            var first = UploadSdk();
            var second = UploadSdk();

            Ok("LoadSDK", first.ID.ToString());
            Ok("LoadSDK", second.ID.ToString());
            // A reload of the kept record finds only its own version and keeps it.
            Ok("LoadSDK", first.ID.ToString());

            using (var db = TestSettings.Open())
            {
                Assert.Equal(version, db.GetTable<SDKFile>().Single(c => c.ID == first.ID).Version);
                Assert.False(db.GetTable<SDKFile>().Any(c => c.ID == second.ID));
            }
        }

        [Fact]
        public void ExecuteSofaStoresAnnotationsRatingsAndANewSourceItem()
        {
            var itemType = new MILENEX.Data.Type { ID = Guid.NewGuid(), Name = "String", FullName = "System.String" };
            var sourceObject = new MILENEX.Data.Object { ID = Guid.NewGuid(), TypeID = itemType.ID };
            var source = new Source { ID = Guid.NewGuid(), Name = "Объекты", ObjectID = sourceObject.ID, RaitingResetDate = DateTimeOffset.Now };
            using (var db = TestSettings.Open())
            {
                db.Insert(itemType);
                db.Insert(sourceObject);
                db.Insert(source);
            }
            var ruleConfigID = Guid.NewGuid();
            var doc = new Document { Id = "doc" + Guid.NewGuid() };
            var sofa = new SourceOfAnalysis();
            sofa.Documents.Add(doc);
            var manual = Rated(new Annotation(null, doc) { Typ = AnnotationType.Manual, Text = "склад", BeginChar = 14, EndChar = 19 }, "1");
            manual.Properties["sourceid"] = source.ID.ToString();
            manual.Properties["ruleConfigId"] = ruleConfigID.ToString();
            var rated = Rated(new Annotation(null, doc) { Typ = AnnotationType.Error, Text = "аренды", BeginChar = 8, EndChar = 14 }, "-1");
            sofa.Annotations.Add(manual);
            sofa.Annotations.Add(rated);
            // The rated annotation was stored when its instance ran; the manual one is new.
            var instanceID = Guid.NewGuid();
            using (var db = TestSettings.Open())
                db.Insert(new MILENEX.Data.Annotation { ID = Guid.Parse(rated.Id.Replace("anno", "")), InstanceID = instanceID, Path = "", Create = DateTimeOffset.Now });
            var name = Guid.NewGuid() + ".sofa";
            System.IO.File.WriteAllBytes(Path.Combine(FilePath, name), sofa.SerializeBin());

            var factory = new ConnectionFactory { Uri = new Uri("amqp://guest:guest@localhost:5672/") };
            using (var connection = factory.CreateConnection())
            using (var channel = connection.CreateModel())
            {
                var queue = channel.QueueDeclare().QueueName;
                channel.QueueBind(queue, "NewSourceItems", "");

                Ok("ExecuteSofa", name);

                var result = JObject.Parse(System.IO.File.ReadAllText(Path.Combine(FilePath, Path.GetFileNameWithoutExtension(name) + ".result")));
                Assert.Equal(2, (int)result["annotationsCount"]);
                Assert.Equal(2, (int)result["annotationsCountWithPropertyRaiting"]);
                Assert.Equal(1, (int)result["annotationsCountWithPropertySource"]);
                Assert.Equal(1, (int)result["annotationsCountWithTypeEqualManual"]);

                using (var db = TestSettings.Open())
                {
                    var ids = sofa.Annotations.Select(c => Guid.Parse(c.Id.Replace("anno", ""))).ToList();
                    var stored = db.GetTable<MILENEX.Data.Annotation>().Where(c => ids.Contains(c.ID)).ToList();
                    Assert.Equal(2, stored.Count);
                    Assert.Equal(doc.Id, stored.Single(c => c.ID == ids[0]).DocumentID);
                    Assert.Equal(instanceID, stored.Single(c => c.ID == ids[0]).InstanceID);
                    Assert.Equal(new[] { -1, 1 }, db.GetTable<Raiting>().Where(c => ids.Contains(c.AnnotationID)).Select(c => c.Value).OrderBy(c => c).ToArray());

                    var item = db.GetTable<ObjectValue>().Single(c => c.Object.ParentID == sourceObject.ID);
                    Assert.Equal("\"склад\"", item.Value);
                    Assert.Equal(item.ID, stored.Single(c => c.ID == ids[0]).SourceItemID);

                    var message = channel.BasicGet(queue, true);
                    Assert.NotNull(message);
                    Assert.Equal(item.ID.ToString(), Encoding.UTF8.GetString((byte[])message.BasicProperties.Headers["ItemID"]));
                    Assert.Equal(ruleConfigID.ToString(), Encoding.UTF8.GetString((byte[])message.BasicProperties.Headers["RuleConfigID"]));
                    Assert.Null(channel.BasicGet(queue, true));
                }
            }
        }

        [Fact]
        public void ExecuteSofaStoresManualAnnotationsOfNoKnownProblemOrSource()
        {
            var doc = new Document { Id = "doc" + Guid.NewGuid() };
            var sofa = new SourceOfAnalysis();
            sofa.Documents.Add(doc);
            var noProblem = Rated(new Annotation(null, doc) { Typ = AnnotationType.Manual, Text = "склад" }, "1");
            var noSource = Rated(new Annotation(null, doc) { Typ = AnnotationType.Manual, Text = "офис" }, "1");
            noSource.Properties["sourceid"] = Guid.NewGuid().ToString();
            sofa.Annotations.Add(noProblem);
            sofa.Annotations.Add(noSource);
            var name = Guid.NewGuid() + ".sofa";
            System.IO.File.WriteAllBytes(Path.Combine(FilePath, name), sofa.SerializeBin());

            Ok("ExecuteSofa", name);

            var ids = sofa.Annotations.Select(c => Guid.Parse(c.Id.Replace("anno", ""))).ToList();
            using (var db = TestSettings.Open())
                Assert.Equal(2, db.GetTable<MILENEX.Data.Annotation>().Count(c => ids.Contains(c.ID)));
        }

        /// <summary>
        /// A source of string items (limit 3, 20 percent negative) and an analysis file in which an
        /// expert accepts a manual annotation of each text as an item of that source.
        /// </summary>
        static (Source Source, string Name) SofaOfAcceptedItems(params string[] texts)
        {
            var itemType = new MILENEX.Data.Type { ID = Guid.NewGuid(), Name = "String", FullName = "System.String" };
            var sourceObject = new MILENEX.Data.Object { ID = Guid.NewGuid(), TypeID = itemType.ID };
            var source = new Source { ID = Guid.NewGuid(), Name = "Объекты", ObjectID = sourceObject.ID, RaitingLimit = 3, RaitingPercentNegative = 20, RaitingResetDate = DateTimeOffset.Now };
            using (var db = TestSettings.Open())
            {
                db.Insert(itemType);
                db.Insert(sourceObject);
                db.Insert(source);
            }
            var doc = new Document { Id = "doc" + Guid.NewGuid() };
            var sofa = new SourceOfAnalysis();
            sofa.Documents.Add(doc);
            foreach (var text in texts)
            {
                var manual = Rated(new Annotation(null, doc) { Typ = AnnotationType.Manual, Text = text }, "1");
                manual.Properties["sourceid"] = source.ID.ToString();
                sofa.Annotations.Add(manual);
            }
            var name = Guid.NewGuid() + ".sofa";
            System.IO.File.WriteAllBytes(Path.Combine(FilePath, name), sofa.SerializeBin());
            return (source, name);
        }

        [Fact]
        public void ExecuteSofaFindsASourceItemThatIsAlreadyInTheSource()
        {
            var (source, name) = SofaOfAcceptedItems("склад");

            Ok("ExecuteSofa", name);
            Ok("ExecuteSofa", name);

            // The expert's one acceptance of the item is counted once.
            using (var db = TestSettings.Open())
            {
                Assert.Single(db.GetTable<MILENEX.Data.Object>().Where(c => c.ParentID == source.ObjectID));
                Assert.Equal(1, db.GetTable<SourceItemRaiting>().Single(c => c.SourceID == source.ObjectID).RaitingAccept);
            }
        }

        [Fact]
        public void ExecuteSofaCountsTheRatingOfAnAspectOnce()
        {
            var aspect = new RuleConfigEntityType { ID = Guid.NewGuid(), RuleConfigID = Guid.NewGuid(), RuleEntityTypeID = Guid.NewGuid() };
            var doc = new Document { Id = "doc" + Guid.NewGuid() };
            var sofa = new SourceOfAnalysis();
            sofa.Documents.Add(doc);
            var rated = Rated(new Annotation(null, doc) { Typ = AnnotationType.Error, Text = "аренды" }, "-1");
            rated.Properties["aspect"] = aspect.ID.ToString();
            sofa.Annotations.Add(rated);
            using (var db = TestSettings.Open())
            {
                db.Insert(aspect);
                db.Insert(new MILENEX.Data.Annotation { ID = Guid.Parse(rated.Id.Replace("anno", "")), AspectID = aspect.ID, Path = "", Create = DateTimeOffset.Now });
            }
            var name = Guid.NewGuid() + ".sofa";
            System.IO.File.WriteAllBytes(Path.Combine(FilePath, name), sofa.SerializeBin());

            Ok("ExecuteSofa", name);
            Ok("ExecuteSofa", name);

            using (var db = TestSettings.Open())
                Assert.Equal(1, db.GetTable<RuleConfigEntityTypeRaiting>().Single(c => c.ID == aspect.ID).RaitingNotAccept);
        }

        [Fact]
        public void ExecuteSofaTalliesTheRatedItemsOfTheirSource()
        {
            var (source, name) = SofaOfAcceptedItems("склад", "офис");

            Ok("ExecuteSofa", name);

            using (var db = TestSettings.Open())
                Assert.Equal(2, db.GetTable<Source>().Single(c => c.ID == source.ID).RaitingOk);
        }

        [Fact]
        public void ExecuteSofaTalliesTheItemsOfASourceAtOneHundredPercentNegative()
        {
            var (source, name) = SofaOfAcceptedItems("склад");
            using (var db = TestSettings.Open())
                db.GetTable<Source>().Where(c => c.ID == source.ID).Set(c => c.RaitingPercentNegative, 100).Update();

            Ok("ExecuteSofa", name);

            using (var db = TestSettings.Open())
                Assert.Equal(1, db.GetTable<Source>().Single(c => c.ID == source.ID).RaitingOk);
        }

        /// <summary>
        /// An expert's rating of the annotation, with the properties the import stores with it.
        /// </summary>
        static Annotation Rated(Annotation annotation, string raiting)
        {
            annotation.Properties["raiting"] = raiting;
            annotation.Properties["expert"] = "ivanov";
            annotation.Properties["expertFullName"] = "Иванов И. И.";
            annotation.Properties["commentExpert"] = "";
            annotation.Properties["url"] = "http://localhost/";
            annotation.Aspect = "sample";
            return annotation;
        }
    }
}
