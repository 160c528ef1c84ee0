/*
 * Loads a binary analysis file, reports statistics about its annotations, and merges the
 * annotations and their expert ratings into a PostgreSQL database through LinqToDB, sending newly
 * matched source items to RabbitMQ. ExecuteSofa reads its settings from Program.Configuration,
 * creates the analysis object by reflection, deserializes the file and writes a JSON summary next
 * to it. It then links the file to an instance and walks through every annotation. Manual
 * annotations are inserted or updated and may create source items, while ratings update the
 * tallies kept per problem, per aspect and per source item. AddRaitingSourceItem is the shared
 * helper that creates or bumps one source item's tally and recounts the owning source's totals,
 * using the open DataConnection of ExecuteSofa.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.IO;
using Microsoft.Extensions.Configuration;
using LinqToDB;
using LinqToDB.Data;
using MILENEX.Data;
using Newtonsoft.Json;
using LinqToDB.DataProvider.PostgreSQL;
using RabbitMQ.Client;

namespace Loader.Actions
{
    /// <summary>
    /// Holds the loader step for one analysis file; it keeps no instance state, and all the work
    /// happens in its two static methods.
    /// </summary>
    public class SofaManager
    {
        /// <summary>
        /// filename is both joined to the FilePath setting to read the input and matched against
        /// File.FileName in the database, so it is a bare name relative to that folder. All
        /// counters are computed and written to the result file before any database change is made.
        /// </summary>
        public static void ExecuteSofa(string filename)
        {
            // Each counter is filled only from the deserialized annotations and feeds only the
            // console log and the JSON result.
            int annotationsCount = 0;
            int annotationsCountWithProperties = 0;
            int annotationsCountWithPropertyRaiting = 0;
            int annotationsCountWithPropertyExpert = 0;
            int annotationsCountWithPropertySource = 0;
            int annotationsCountWithPropertyAspect = 0;
            int annotationsCountWithPropertyCommentExpertText = 0;
            int annotationsCountWithTypeEqualManual = 0;
            int annotationsCountWithAspectNewItem = 0;

            // Settings are read on each call: ConnectionString for PostgreSQL, FilePath for both
            // the input and the result file, and RabbitUri for the message broker.
            string connectionString = Program.Configuration["ConnectionString"];
            string modulePath = Program.Configuration["ModulePath"];
            string filePath = Program.Configuration["FilePath"];
            string rabbitUri = Program.Configuration["RabbitUri"];

            var path = string.Empty;

            System.Type tprs = null;

            MILENEX.Rule.ISourceOfAnalysis sourceOfAnalysis = null;

            // The result sits next to the input with its extension swapped; for filename
            // "run1.bin" and FilePath "/data" it is "/data/run1.result".
            var resultFile = Path.Combine(filePath, Path.GetFileNameWithoutExtension(filename) + ".result");
            try
            {
                // The analysis type is resolved by name at run time, created with its
                // parameterless constructor, and then used only through ISourceOfAnalysis.
                tprs = MILENEX.Process.Core.Lib.GetTypeFromAssembly("MILENEX.Rule.SourceOfAnalysis");
                sourceOfAnalysis = (MILENEX.Rule.ISourceOfAnalysis)Activator.CreateInstance(tprs);
            }
            catch (Exception ex)
            {
                // For a ReflectionTypeLoadException, the rethrown error carries the message of the
                // first loader exception instead of the outer message.
                if (ex is System.Reflection.ReflectionTypeLoadException typeLoadException)
                {
                    var loaderExceptions = typeLoadException.LoaderExceptions;
                    throw new Exception(loaderExceptions.FirstOrDefault().Message);
                }
            }



            path = Path.Combine(filePath, filename);

            // The whole file is read into memory and passed to DeserializeBin, which fills the
            // Annotations that everything below reads.
            sourceOfAnalysis.DeserializeBin(System.IO.File.ReadAllBytes(path));

            // instanceID stays Guid.Empty until the first pass finds a stored annotation that has
            // an instance; it is then stamped onto each manual annotation.
            var instanceID = Guid.Empty;

            // The factory carries only the broker address; the exchange and delivery mode are set
            // for each message below.
            var factory = new ConnectionFactory() { Uri = new Uri(rabbitUri) };


            // The database connection, the broker connection and the channel are nested, so all
            // three are disposed when the method leaves, whether it returns or throws. The
            // generated SQL uses the PostgreSQL 9.2 dialect.
            using (var db = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), connectionString))
            {
                using (var connection = factory.CreateConnection())
                {
                    using (var channel = connection.CreateModel())
                    {
                        annotationsCount = sourceOfAnalysis.Annotations.Count();
                        // Counts annotations that have at least one property, whatever its value.
                        annotationsCountWithProperties = sourceOfAnalysis.Annotations.Where(c => c.Properties.Count() > 0).Count();
                        // Each keyed count needs the key to be present and its value to be
                        // non-empty; an annotation whose "raiting" is an empty string is not
                        // counted. The key spellings must match the ones the file uses.
                        annotationsCountWithPropertyRaiting = sourceOfAnalysis.Annotations.Where(c => c.Properties.ContainsKey("raiting")).Where(c => !string.IsNullOrEmpty(c.Properties["raiting"])).Count();
                        annotationsCountWithPropertyExpert = sourceOfAnalysis.Annotations.Where(c => c.Properties.ContainsKey("expert")).Where(c => !string.IsNullOrEmpty(c.Properties["expert"])).Count();
                        annotationsCountWithPropertySource = sourceOfAnalysis.Annotations.Where(c => c.Properties.ContainsKey("sourceid")).Where(c => !string.IsNullOrEmpty(c.Properties["sourceid"])).Count();
                        annotationsCountWithPropertyAspect = sourceOfAnalysis.Annotations.Where(c => c.Properties.ContainsKey("aspect")).Where(c => !string.IsNullOrEmpty(c.Properties["aspect"])).Count();
                        annotationsCountWithPropertyCommentExpertText = sourceOfAnalysis.Annotations.Where(c => c.Properties.ContainsKey("commentExpertText")).Where(c => !string.IsNullOrEmpty(c.Properties["commentExpertText"])).Count();
                        // Typ and Aspect are fields of the annotation itself, not entries in
                        // Properties, so these two counts do not depend on the property bag.
                        annotationsCountWithTypeEqualManual = sourceOfAnalysis.Annotations.Where(c => c.Typ == MILENEX.Rule.AnnotationType.Manual).Count();
                        annotationsCountWithAspectNewItem = sourceOfAnalysis.Annotations.Where(c => c.Aspect == "new_item").Count();

                        Console.WriteLine($"annotationsCount {annotationsCount}");
                        Console.WriteLine($"annotationsCountWithProperties {annotationsCountWithProperties}");
                        Console.WriteLine($"annotationsCountWithPropertyRaiting {annotationsCountWithPropertyRaiting}");
                        Console.WriteLine($"annotationsCountWithPropertyExpert {annotationsCountWithPropertyExpert}");
                        Console.WriteLine($"annotationsCountWithPropertySource {annotationsCountWithPropertySource}");
                        Console.WriteLine($"annotationsCountWithPropertyAspect {annotationsCountWithPropertyAspect}");
                        Console.WriteLine($"annotationsCountWithPropertyCommentExpertText {annotationsCountWithPropertyCommentExpertText}");
                        Console.WriteLine($"annotationsCountWithTypeEqualManual {annotationsCountWithTypeEqualManual}");
                        Console.WriteLine($"annotationsCountWithAspectNewItem {annotationsCountWithAspectNewItem}");

                        // Any earlier result for the same name is removed first. The summary
                        // reports success as true because it is written only after deserialization
                        // has succeeded.
                        if (System.IO.File.Exists(resultFile))
                            System.IO.File.Delete(resultFile);

                        System.IO.File.WriteAllText(resultFile, JsonConvert.SerializeObject(new
                        {
                            success = true,
                            path = path,
                            annotationsCount = annotationsCount,
                            annotationsCountWithProperties = annotationsCountWithProperties,
                            annotationsCountWithPropertyExpert = annotationsCountWithPropertyExpert,
                            annotationsCountWithPropertyRaiting = annotationsCountWithPropertyRaiting,
                            annotationsCountWithPropertyAspect = annotationsCountWithPropertyAspect,
                            annotationsCountWithPropertySource = annotationsCountWithPropertySource,
                            annotationsCountWithPropertyCommentExpertText = annotationsCountWithPropertyCommentExpertText,
                            annotationsCountWithTypeEqualManual = annotationsCountWithTypeEqualManual,
                            annotationsCountWithAspectNewItem = annotationsCountWithAspectNewItem
                        }));

                        // The first pass only looks for an instance id: ids of the form "anno"
                        // followed by a GUID are stripped of the prefix and looked up in
                        // Annotation.
                        var annotations = sourceOfAnalysis.Annotations.ToList();

                        foreach (var anno in annotations)
                        {
                            // A malformed id makes Guid.Parse throw, and an id with no stored row
                            // leaves annotation null so that reading InstanceID throws; both cases
                            // land in the empty catch, and that annotation is skipped.
                            try
                            {
                                var annoID = Guid.Parse(anno.Id.Replace("anno", ""));

                                var annotation = db.GetTable<Annotation>().Where(c => c.ID == annoID).FirstOrDefault();

                                // Only the first non-empty InstanceID is kept; later annotations
                                // do not overwrite it.
                                if (annotation.InstanceID != Guid.Empty && instanceID == Guid.Empty)
                                    instanceID = annotation.InstanceID;
                            }
                            catch (Exception)
                            {

                            }
                        }

                        // The File row is matched by the bare filename. The instance is pointed at
                        // it as its result file only when both the file row and an instance id
                        // were found.
                        var file = db.GetTable<MILENEX.Data.File>().Where(c => c.FileName == filename).FirstOrDefault();

                        if (file != null && instanceID != Guid.Empty)
                            db.GetTable<Instance>().Where(c => c.ID == instanceID)
                                .Set(c => c.ResultFileID, file.ID).Update();

                        // The second pass handles every annotation again. For each one it parses
                        // ids from the property bag, loads related rows, applies manual edits,
                        // applies any rating, and always inserts one Raiting row.
                        foreach (var anno in sourceOfAnalysis.Annotations)
                        {
                            var aspectIdString = anno.Properties.GetValueOrDefault("aspect");
                            var aspectID = Guid.Empty;
                            // GetValueOrDefault gives null for an absent key, and TryParse then
                            // leaves Guid.Empty, as it does for a malformed value; below,
                            // Guid.Empty means that the id was not given.
                            Guid.TryParse(aspectIdString, out aspectID);

                            var problemIdString = anno.Properties.GetValueOrDefault("problemId");
                            var problemId = Guid.Empty;
                            Guid.TryParse(problemIdString, out problemId);

                            var sourceIdString = anno.Properties.GetValueOrDefault("sourceid");
                            var sourceid = Guid.Empty;
                            Guid.TryParse(sourceIdString, out sourceid);

                            var ruleConfigIdString = anno.Properties.GetValueOrDefault("ruleConfigId");
                            var ruleConfigId = Guid.Empty;
                            Guid.TryParse(ruleConfigIdString, out ruleConfigId);

                            var sourceItemID = Guid.Empty;
                            // The same prefix stripping as in the first pass, but a bad id now
                            // yields Guid.Empty instead of skipping the annotation.
                            var aidString = anno.Id.ToString().Replace("anno", "");
                            var annoID = Guid.Empty;
                            Guid.TryParse(aidString, out annoID);

                            var raitingValueString = anno.Properties.GetValueOrDefault("raiting");
                            int raiting = 0;
                            // raiting is 0 when the value is absent or not numeric. Any non-zero
                            // value enters the rating block, but only 1 and -1 move the accept and
                            // reject tallies.
                            int.TryParse(raitingValueString, out raiting);

                            var commentExpert = anno.Properties.GetValueOrDefault("commentExpert");
                            var expertText = anno.Properties.GetValueOrDefault("expert");
                            var expertFullName = anno.Properties.GetValueOrDefault("expertFullName");
                            var url = anno.Properties.GetValueOrDefault("url");

                            // These three lookups run for every annotation, even when the branches
                            // below do not use them, and each of them may return null.
                            var problem = db.GetTable<Problem>().Where(c => c.ID == problemId).FirstOrDefault();
                            // LoadWith brings in the object's type, its properties and their
                            // property types in the same query, because the manual branch reads
                            // Type.Properties and Type.FullName.
                            var sourceObject = db.GetTable<MILENEX.Data.Object>().LoadWith(c => c.Type.Properties[0].PropertyType)
                                .Where(s => s.Source.ID == sourceid).FirstOrDefault();

                            var annotation = db.GetTable<Annotation>().Where(c => c.ID == annoID).FirstOrDefault();

                            // Only manual annotations are written into Annotation; annotations of
                            // other types go straight to the rating handling.
                            if (anno.Typ == MILENEX.Rule.AnnotationType.Manual)
                            {
                                // A problemId of "new_item" only logs a message: no problem,
                                // source item or broker message is created for it, although the
                                // annotation itself is still stored below.
                                if (problemIdString == "new_item")
                                {
                                    Console.WriteLine($"Добавляем новую проблему/факт");
                                }
                                else
                                {
                                    // Without a source id, the manual hit is credited to the
                                    // problem by raising RaitingManual by one. This happens only
                                    // when the annotation is seen for the first time, so loading
                                    // the same file again does not count it twice.
                                    if (sourceid == Guid.Empty)
                                    {
                                        if (annotation == null && problem != null)
                                            db.GetTable<Problem>().Where(c => c.ID == problem.ID)
                                            .Set(c => c.RaitingManual, ++problem.RaitingManual).Update();
                                    }
                                    else if (sourceObject != null)
                                    {
                                        // The item text belongs to the first property whose
                                        // TypeName is System.String; if the type has no such
                                        // property, propertyText stays null.
                                        var propertyText = sourceObject.Type.Properties.Where(c => c.TypeName == "System.String").FirstOrDefault();
                                        // Values are stored JSON-encoded, so the text abc is
                                        // matched against the stored string "abc" with its quotes.
                                        // A lookup has to serialize the text the same way to find
                                        // a match.
                                        var serText = JsonConvert.SerializeObject(anno.Text);
                                        ObjectValue objectValue = null;

                                        // When the source object's own type is a string and it has
                                        // no string property, items are matched by parent object and text
                                        // alone.
                                        if (propertyText == null && sourceObject.Type.FullName == "System.String")
                                        {
                                            objectValue = db.GetTable<ObjectValue>().Where(c => c.Object.ParentID == sourceObject.ID)
                                                .Where(c => c.Value == serText).FirstOrDefault();
                                        }
                                        else
                                        {
                                            // When propertyText is null, this query accepts any
                                            // property of the child objects; otherwise it is
                                            // limited to that string property.
                                            objectValue = db.GetTable<ObjectValue>().Where(c => propertyText == null || c.PropertyID == propertyText.ID)
                                                    .Where(c => c.Object.ParentID == sourceObject.ID).Where(c => c.Value == serText).FirstOrDefault();
                                        }

                                        // When no child holds this text, a new child Object of the
                                        // same type is created under the source object, together
                                        // with its value. PropertyID is Guid.Empty when the type
                                        // has no string property. The object is inserted before
                                        // the value that refers to it.
                                        if (objectValue == null)
                                        {
                                            var obj = new MILENEX.Data.Object() { ID = Guid.NewGuid(), ParentID = sourceObject.ID, TypeID = sourceObject.TypeID };
                                            objectValue = new ObjectValue() { ID = Guid.NewGuid(), PropertyID = propertyText == null ? Guid.Empty : propertyText.ID, ObjectID = obj.ID, Value = serText };
                                            db.Insert(obj);
                                            db.Insert(objectValue);
                                        }

                                        // The value's id, not the child object's id, becomes the
                                        // source item id used for the tallies and for the
                                        // annotation.
                                        sourceItemID = objectValue.ID;

                                        // A manual hit counts once, as an acceptance of the item,
                                        // when the annotation is new; a rating of 1 counts it below.
                                        if (annotation == null && raiting != 1)
                                            AddRaitingSourceItem(db, sourceid, sourceItemID, 1);

                                        // The message is persistent (DeliveryMode 2) and has an
                                        // empty body. All data travels in the headers, including
                                        // the raw text rather than its JSON form.
                                        var props = channel.CreateBasicProperties();
                                        props.ContentType = "text/plain";
                                        props.DeliveryMode = 2;
                                        props.Headers = new Dictionary<string, object>();
                                        props.Headers.Add("RuleConfigID", ruleConfigId.ToString());
                                        props.Headers.Add("SourceObjectID", sourceObject.ID.ToString());
                                        props.Headers.Add("ItemID", objectValue.ID.ToString());
                                        props.Headers.Add("text", anno.Text);

                                        // Every manual hit on a source sends one message to
                                        // NewSourceItems with an empty routing key, even when the
                                        // item already existed.
                                        channel.BasicPublish(exchange: "NewSourceItems", routingKey: "", basicProperties: props, body: null);
                                    }
                                }

                                // A first-seen annotation is inserted with only its id and
                                // creation time, then filled in and written by the Update below,
                                // so new and existing rows go through the same assignments.
                                if (annotation == null)
                                {
                                    annotation = new MILENEX.Data.Annotation() { ID = annoID, Create = DateTimeOffset.Now };

                                    db.Insert(annotation);
                                }

                                // Each manual load overwrites these fields from the file, and
                                // Status is reset to the same fixed value every time.
                                annotation.Aspect = anno.Aspect;
                                annotation.RuleTitle = anno.RuleTitle;
                                annotation.BeginChar = anno.BeginChar;
                                annotation.DocumentID = anno.Doc.Id;
                                annotation.Status = "Новое";
                                annotation.EndChar = anno.EndChar;
                                annotation.Text = anno.Text;
                                annotation.SourceID = sourceid;
                                annotation.SourceItemID = sourceItemID;
                                annotation.CorrectText = anno.CorrectText;
                                // instanceID may still be Guid.Empty if the first pass found no
                                // instance.
                                annotation.InstanceID = instanceID;
                                annotation.Typ = anno.Typ.ToString();
                                annotation.Path = path;
                                annotation.Comment = commentExpert;

                                if (anno.Entity != null)
                                {
                                    // Guid.Parse throws on a malformed entity id, and nothing here
                                    // catches it, so such an id ends the whole method.
                                    annotation.EntityID = Guid.Parse(anno.Entity.Id);
                                }

                                // ProblemID is only ever set, never cleared, so an earlier link
                                // survives when this annotation has no problem.
                                if (problem != null)
                                    annotation.ProblemID = problem.ID;

                                db.Update(annotation);
                            }


                            // Rating handling applies to annotations of every type, as long as
                            // raiting is non-zero.
                            if (raiting != 0)
                            {
                                // The expert's rating is counted once: loading the same file again
                                // finds it stored with the same value.
                                var counted = db.GetTable<Raiting>().Any(c => c.Expert == expertText && c.AnnotationID == annoID && c.Value == raiting);
                                // Aspect and problem tallies change only for a stored annotation
                                // that has an AspectID and no SourceID. A manual annotation
                                // updated above has just been given a SourceID, so this branch
                                // covers rows that were loaded without a source.
                                if (!counted && annotation != null && annotation.AspectID.HasValue && !annotation.SourceID.HasValue)
                                {
                                    // problemID starts as Guid.Empty, which counts as having a
                                    // value. It becomes null only when a found aspect has no
                                    // ProblemID, and that is the one case that logs the
                                    // missing-problem message.
                                    Guid? problemID = Guid.Empty;

                                    // The aspect is looked up first by the aspect id from the file
                                    // and then by the annotation's stored AspectID. Its Raiting
                                    // row is loaded along with it for the counters below.
                                    var aspect = db.GetTable<RuleConfigEntityType>().LoadWith(c => c.Raiting)
                                        .Where(c => c.ID == aspectID).FirstOrDefault();
                                    if (aspect != null)
                                    {
                                        problemID = aspect.ProblemID;
                                    }
                                    else
                                    {
                                        aspect = db.GetTable<RuleConfigEntityType>().LoadWith(c => c.Raiting)
                                            .Where(c => c.ID == annotation.AspectID).FirstOrDefault();

                                        if (aspect != null)
                                            problemID = aspect.ProblemID;
                                    }

                                    if (problemID.HasValue)
                                    {
                                        // When no aspect was found, problemID is still Guid.Empty,
                                        // and this looks up a problem with that id.
                                        problem = db.GetTable<Problem>().Where(c => c.ID == problemID).FirstOrDefault();
                                    }
                                    else
                                    {
                                        Console.WriteLine($"Не привязана проблема");
                                    }

                                    // An accepting rating raises the problem's RaitingYes by one
                                    // over the value just read.
                                    if (raiting == 1)
                                    {
                                        if(problemID.HasValue && problem != null)
                                        db.GetTable<Problem>().Where(c => c.ID == problemID).Set(c => c.RaitingYes, ++problem.RaitingYes).Update();
                                    }

                                    // The aspect's rating row shares the aspect's ID and is
                                    // created with zero tallies the first time it is needed, so
                                    // the increments below have a row to update.
                                    if (aspect != null && aspect.Raiting == null)
                                    {
                                        aspect.Raiting = new RuleConfigEntityTypeRaiting()
                                        {
                                            ID = aspect.ID,
                                            RaitingAccept = 0,
                                            RaitingNotAccept = 0,
                                            WorkMode = "Вкл"
                                        };
                                        db.Insert(aspect.Raiting);
                                    }

                                    if (raiting == 1 && aspect != null)
                                    {
                                        db.GetTable<RuleConfigEntityTypeRaiting>().Where(c => c.ID == aspect.ID)
                                            .Set(c => c.RaitingAccept, ++aspect.Raiting.RaitingAccept).Update();
                                    }

                                    // A rating of -1 raises RaitingNotAccept; other non-zero
                                    // values leave both aspect tallies unchanged.
                                    if (raiting == -1 && aspect != null)
                                    {
                                        db.GetTable<RuleConfigEntityTypeRaiting>().Where(c => c.ID == aspect.ID)
                                            .Set(c => c.RaitingNotAccept, ++aspect.Raiting.RaitingNotAccept).Update();
                                    }
                                }

                                // An expert's earlier rating row for this annotation is deleted
                                // here, and a fresh row is inserted at the end of the loop, so the
                                // newer rating replaces it.
                                var record = db.GetTable<Raiting>().Where(c => c.Expert == expertText)
                                                .Where(c => c.AnnotationID == annoID).FirstOrDefault();
                                if (record != null)
                                {
                                    db.GetTable<Raiting>().Where(c => c.ID == record.ID).Delete();
                                }

                                // The source item tally is bumped for any stored annotation not
                                // yet counted, independently of the aspect branch.
                                // AddRaitingSourceItem returns at once when SourceID or
                                // SourceItemID is null.
                                if (!counted && annotation != null)
                                    AddRaitingSourceItem(db, annotation.SourceID, annotation.SourceItemID, raiting);
                            }

                            // One Raiting row is inserted for each annotation on every run,
                            // including annotations with raiting 0 and no expert.
                            var r = new Raiting()
                            {
                                ID = Guid.NewGuid(),
                                Create = DateTimeOffset.Now,
                                Expert = expertText,
                                ExpertFullName = expertFullName,
                                Url = url,
                                Comment = commentExpert,
                                Value = raiting,
                                AnnotationID = annoID,
                                Aspect = aspectIdString,
                                Path = path
                            };

                            // SourceID stays unset when the file gave no source id.
                            if (sourceid!=Guid.Empty)
                                r.SourceID = sourceid;

                            db.Insert(r);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates or updates the tally row for one source item, then recounts the totals stored on
        /// the owning source. A raiting of 1 adds an acceptance and -1 adds a rejection; any other
        /// value only makes sure the row exists and refreshes the source totals.
        /// </summary>
        static void AddRaitingSourceItem(DataConnection d, Guid? sourceID, Guid? sourceItemID, int raiting)
        {
            // Both ids are required; if either one is null, nothing is read or written.
            if (!sourceItemID.HasValue || !sourceID.HasValue)
                return;

            // The tallies are keyed by the source's object (the Object association of
            // SourceItemRaiting), so the source's id is replaced by its ObjectID.
            var s = d.GetTable<MILENEX.Data.Source>().Where(c => c.ID == sourceID).FirstOrDefault();
            if (s != null)
                sourceID = s.ObjectID;

            SourceItemRaiting sourceItemRaiting = null;

            // The tally is found by item id and source object id, and LoadWith brings the item's
            // object and that object's source along with it.
            sourceItemRaiting = d.GetTable<SourceItemRaiting>().LoadWith(c => c.Object.Source).Where(c => c.ItemID == sourceItemID)
                .Where(c => c.SourceID == sourceID).FirstOrDefault();

            if (sourceItemRaiting == null)
            {
                // A new tally starts at zero, with IsNorm true and WorkMode set to the same string
                // used for new aspect tallies.
                sourceItemRaiting = new SourceItemRaiting()
                {
                    ID = Guid.NewGuid(),
                    ItemID = sourceItemID,
                    SourceID=sourceID.Value,
                    WorkMode = "Вкл",
                    RaitingAccept = 0,
                    RaitingNotAccept = 0,
                    IsNorm = true
                };
                d.Insert(sourceItemRaiting);
            }

            // The update targets the row by its ID and writes the incremented in-memory count, so
            // a row read with RaitingAccept 3 stores 4.
            var sourceItemRaitingUpd = d.GetTable<SourceItemRaiting>().Where(c => c.ID == sourceItemRaiting.ID);

            if (raiting == 1)
                sourceItemRaitingUpd.Set(c => c.RaitingAccept, ++sourceItemRaiting.RaitingAccept).Update();

            if (raiting == -1)
                sourceItemRaitingUpd.Set(c => c.RaitingNotAccept, ++sourceItemRaiting.RaitingNotAccept).Update();

            // All tally rows of the same source object are reloaded after the increment, so the
            // counts below include the row just changed.
            var t = d.GetTable<SourceItemRaiting>().LoadWith(c => c.Object.Source).Where(c => c.SourceID == sourceID).ToList();

            // The source row is found by ObjectID, and each column receives the number of tally
            // rows whose Status equals the given string. Status is read here but is not assigned
            // anywhere in this file.
            d.GetTable<MILENEX.Data.Source>().Where(c => c.ObjectID == sourceID)
                .Set(c => c.RaitingOk, t.Where(g => g.Status == "OK").Count())
                .Set(c => c.RaitingManyNegative, t.Where(g => g.Status == "Много негатива").Count())
                .Set(c => c.RaitingOff, t.Where(g => g.Status == "Выкл").Count())
                .Set(c => c.RaitingStop, t.Where(g => g.Status == "Остановлен").Count())
                .Update();
        }
    }
}
