/*
 * Turns one analysis result (documents, entities and annotations) into proxy objects, checks that
 * each attribute type reads the same across documents, and writes per-attribute scores to the
 * database. Execute works in three passes: it registers documents, then entities, then walks
 * annotations to link entities to documents, record text areas and collect per-type groups. It
 * then adds empty placeholder attributes for types a document of a known kind lacks, once before
 * and once after the consistency check. AfterExecute expects a proxy shaped like Execute's output
 * and scores each document attribute against the file's stored standard.
 */
using LinqToDB;
using MILENEX.Data;
using MILENEX.Data.Core;
using MILENEX.Rule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using MILENEX.Process.Core;
using LinqToDB.Data;
using System.Text.RegularExpressions;
using Annotation = MILENEX.Rule.Annotation;
using Version1;

namespace Evretix
{
    /// <summary>
    /// Post-processing step whose Execute builds a SourceOfAnalysisProxy and whose AfterExecute
    /// persists scores derived from that proxy.
    /// </summary>
    public class PostProccessing : BasePostProccessing<SourceOfAnalysisProxy>
    {


        /// <summary>
        /// Builds the proxy from the analysis result; the three caches below are keyed by source
        /// objects, so each document, entity and annotation yields exactly one proxy however often
        /// it is enumerated.
        /// </summary>
        public override SourceOfAnalysisProxy Execute(ISourceOfAnalysis sofa, MILENEX.Data.Instance instance, List<Tuple<string, Dictionary<string, string>>> log)
        {
            // Holds the groups whose texts disagree; it stores the same List instances as groups,
            // so items added to a group list later also show up here.
            Dictionary<string, List<Version1.Group>> groupsErrors = new Dictionary<string, List<Version1.Group>>();

            // Maps an attribute type to one Group per document and inner text, used both for the
            // consistency check and as the proxy's Groups output.
            Dictionary<string, List<Version1.Group>> groups = new Dictionary<string, List<Version1.Group>>();


            List<DocumentProxy> docs = new List<DocumentProxy>();


            SourceOfAnalysisProxy sofaProxy = new SourceOfAnalysisProxy();

            Dictionary<IDocument, DocumentProxy> docs_temp = new Dictionary<IDocument, DocumentProxy>();

            Dictionary<Entity, EntityProxy> entities_temp = new Dictionary<Entity, EntityProxy>();

            Dictionary<Annotation, AnnotationProxy2> annotations_temp = new Dictionary<Annotation, AnnotationProxy2>();

            sofaProxy.Log = log;

            foreach (var doc in sofa.Documents)
            {
                if (!docs_temp.ContainsKey(doc))
                {
                    // The document's file name without extension must parse as a Guid, and a file
                    // with that ID must exist in instance.Files, because First throws on no match;
                    // FileName is looked up by name instead and ends up null when no file matches.
                    Guid id = Guid.Parse(Path.GetFileNameWithoutExtension(doc.FileName));
                    docs_temp.Add(doc, new DocumentProxy()
                    {
                        PlainText = doc.PlainText,
                        FileName = instance.Files.Where(c => c.File.FileName == Path.GetFileName(doc.FileName)).Select(c => c.File.OriginalFileName).FirstOrDefault(),
                        ID = instance.Files.Where(c => c.FileID == id).Select(c => c.FileID).First(),
                        Attributes = new List<EntityProxy>()
                    });
                }
            }


            foreach (var entity in sofa.Entities)
            {
                if (!entities_temp.ContainsKey(entity))
                {
                    // Tag is kept only when it is a string, otherwise it becomes an empty string;
                    // Areas starts empty and is filled from annotations below.
                    entities_temp.Add(entity, new EntityProxy()
                    {

                        ID = Guid.Parse(entity.Id),
                        Tag = entity.Tag is string ? (string)entity.Tag : "",
                        Spelling = entity.Spelling,
                        Typ = entity.Typ,
                        Areas = new List<EntityArea>(),
                        Name = null,
                        ParentID = entity.Parent == null ? default(Guid?) : Guid.Parse(entity.Parent.Id)
                    });
                }
            }


            foreach (var anno in sofa.Annotations)
            {
                if (!annotations_temp.ContainsKey(anno))
                {
                    // Each annotation proxy gets a fresh random ID, so IDs differ between runs on
                    // the same input.
                    AnnotationProxy2 proxy = new AnnotationProxy2()
                    {
                        ID = System.Guid.NewGuid(),
                        BeginChar = anno.BeginChar,
                        EndChar = anno.EndChar,
                        Text = anno.Text,
                        Typ = anno.Typ.ToString(),
                        Rule = anno.RuleTitle,
                        Tag = anno.Tag,
                        CorrectText = anno.CorrectText,
                    };

                    // DocumentID stays null when the annotation has no document or its document
                    // was not registered in the first pass.
                    if (anno.Doc != null)
                        proxy.DocumentID = docs_temp.ContainsKey(anno.Doc) ? docs_temp[anno.Doc].ID : default(Guid?);

                    // Entity linking happens only for entities registered in the second pass;
                    // other annotations keep EntityID null.
                    if (anno.Entity != null && entities_temp.ContainsKey(anno.Entity))
                    {
                        proxy.EntityID = entities_temp[anno.Entity].ID;

                        Console.WriteLine("Найдена сущность " + proxy.EntityID.ToString());
                        // Areas, document attributes and groups are only recorded for annotations
                        // bound to a known document; entity annotations without one just set
                        // EntityID.
                        if (proxy.DocumentID != null)
                        {
                            Console.WriteLine("Привязываю документ в сущность");
                            entities_temp[anno.Entity].DocumentID = proxy.DocumentID;
                            // An entity is attached to a document's attribute list only once. Its
                            // first area is recorded here, and areas from later annotations in the
                            // same document are added in the else branch that follows.
                            if (!docs_temp[anno.Doc].Attributes.Contains(entities_temp[anno.Entity]))
                            {
                                var s = entities_temp[anno.Entity];
                                try
                                {
                                    s.InnerSpelling = s.Spelling;
                                    s.Areas.Add(new EntityArea()
                                    {
                                        From = anno.BeginChar,
                                        To = anno.EndChar
                                    });
                                }
                                catch (Exception e)
                                {
                                }
                                docs_temp[anno.Doc].Attributes.Add(s);
                            }
                            else
                            {
                                entities_temp[anno.Entity].Areas.Add(new EntityArea()
                                {
                                    From = anno.BeginChar,
                                    To = anno.EndChar
                                });
                            }


                            // Groups are keyed by the entity's type, so all documents carrying the
                            // same kind of attribute land in one list for the later comparison.
                            if (!groups.ContainsKey(anno.Entity.Typ))
                                groups.Add(anno.Entity.Typ, new List<Version1.Group>());

                            // A group is added once per document and spelling; the lookup compares
                            // InnerText with the entity's Spelling, while the stored InnerText is
                            // InnerSpelling, which the branch above sets from Spelling when the
                            // entity is first attached.
                            if (groups[anno.Entity.Typ].Count(c => c.DocumentID == docs_temp[anno.Doc].ID && c.InnerText == anno.Entity.Spelling) == 0)
                            {
                                Version1.Group gr = new Version1.Group()
                                {
                                    DocumentID = docs_temp[anno.Doc].ID,
                                    Text = entities_temp[anno.Entity].Spelling,
                                    InnerText = entities_temp[anno.Entity].InnerSpelling
                                };
                                groups[anno.Entity.Typ].Add(gr);
                            }
                        }
                    }

                    // The creator annotation's text becomes the document type that the two
                    // switches below match on; the direct index needs the annotation's document to
                    // be registered in the first pass.
                    if (anno.Typ == AnnotationType.DocCreator)
                    {
                        docs_temp[anno.Doc].Type = proxy.Text;
                    }

                    // The annotation is cached only after all linking, so a second occurrence of
                    // the same annotation key goes to the else branch instead.
                    annotations_temp.Add(anno, proxy);
                }
                else
                {
                    // A repeated annotation only contributes another text area to its entity; no
                    // proxy or group is created again.
                    entities_temp[anno.Entity].Areas.Add(new EntityArea()
                    {
                        From = anno.BeginChar,
                        To = anno.EndChar
                    });

                }
            }

            // First placeholder pass, run before the consistency check so that a document lacking
            // a type contributes an empty-text group entry. The short and full names are passed
            // together, so a document holding either one gets no placeholder for both.
            foreach (var doc in docs_temp)
            {
                switch (doc.Value.Type)
                {
                    case "Письмо об учете в статрегистре найдено":
                        fill(doc.Value, new []
                        {
                            "Короткое наименование юр.лица",
                            "Полное наименование юр.лица",
                        }, groups);

                        break;
                    case "Приказ №1 найден":
                        fill(doc.Value, new[]
                        {
                            "Короткое наименование юр.лица",
                            "Полное наименование юр.лица",
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Наименование единоличного исполнительного органа юр.лица",
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "ФИО единоличного исполнительного органа юридического лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Дата назначения"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Срок полномочий"
                        }, groups);
                        break;
                    case "Устав найден":
                        fill(doc.Value, new[]
                        {
                            "Наименование единоличного исполнительного органа юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Величина уставного капитала"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Адрес юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                            {
                                "Короткое наименование юр.лица"
                            },
                            groups);
                        fill(doc.Value, new[]
                            {
                                "Полное наименование юр.лица"
                            },
                            groups);
                        break;
                }
            }

            
            foreach (var group in groups)
            {
                // Sentinel meaning no previous item yet, so the first item of each group is never
                // compared.
                string lastText = "~~~~~~~~~~~~~!!!!~~~~~~~~!!!!~~~~~~!!!!~~~~~~~~~~~~";
                bool error = false;
                foreach (var item in group.Value)
                {
                    // Both sides have runs of two or more spaces collapsed to one, then are
                    // trimmed and lowercased before comparison; for example "OOO  Alpha " and "ooo
                    // alpha" count as equal, while "" and "Alpha" do not, so a placeholder next to
                    // a real value marks the group as an error.
                    var left = new Regex("[ ]{2,}", RegexOptions.None).Replace(lastText, " ");
                    var right = new Regex("[ ]{2,}", RegexOptions.None).Replace(item.Text ?? "", " ");
                    if (lastText != "~~~~~~~~~~~~~!!!!~~~~~~~~!!!!~~~~~~!!!!~~~~~~~~~~~~"
                                        && left.Trim().ToLower() != right.Trim().ToLower())
                {
                        error = true;
                    }
                    // Each item is compared only with the one before it, so any difference between
                    // neighbours flags the whole group; null text is treated as an empty string.
                    lastText = item.Text ?? "";
                }
                // The whole list is recorded under its type as the group's errors.
                if(error)
                    groupsErrors.Add(group.Key, group.Value);
            }

            
            // Second placeholder pass, after the check, passing each type alone so every missing
            // type gets its own empty attribute. These placeholders never change which groups were
            // flagged, and types first created here (such as the classification codes) cannot
            // appear in Errors.
            foreach (var doc in docs_temp)
            {
                switch (doc.Value.Type)
                {
                    case "Письмо об учете в статрегистре найдено":
                        fill(doc.Value, new[]
                        {
                            "Короткое наименование юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Полное наименование юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Адрес юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "ОКОГУ"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "ОКАТО"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "ОКФС"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "ОКОПФ"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "ОКВЭД"
                        }, groups);
                        break;
                    case "Приказ №1 найден":
                        fill(doc.Value, new[]
                        {
                            "Короткое наименование юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Полное наименование юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Наименование единоличного исполнительного органа юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Адрес юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "ФИО единоличного исполнительного органа юридического лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Дата назначения"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Срок полномочий"
                        }, groups);
                        break;
                    case "Устав найден":
                        fill(doc.Value, new[]
                        {
                            "Короткое наименование юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Полное наименование юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Адрес юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Наименование единоличного исполнительного органа юр.лица"
                        }, groups);

                        fill(doc.Value, new[]
                        {
                            "Величина уставного капитала"
                        }, groups);
                        break;
                }
            }

            // Output order follows the caches' enumeration; Groups and Errors are handed over as
            // the same dictionaries built above.
            sofaProxy.Annotations.AddRange(annotations_temp.Values);
            sofaProxy.Documents.AddRange(docs_temp.Values);
            sofaProxy.Entities.AddRange(entities_temp.Values);
            sofaProxy.Groups = groups;
            sofaProxy.Errors = groupsErrors;

            return sofaProxy;
        }


        /// <summary>
        /// Scores every document attribute against the file's stored standard, replaces earlier
        /// InstanceResult rows for that file and type, inserts new results with their areas, and
        /// stores the averaged score on the instance.
        /// </summary>
        public override void AfterExecute(DataConnection d, MILENEX.Data.Instance instance, SourceOfAnalysisProxy sofaProxy,
            List<string> exclude)
        {
            int score = 0;
            int count = 0;
            // Documents without attributes are left out of the average entirely, whereas a
            // document whose attributes are all skipped still counts with a score of 0.
            foreach (var doc in sofaProxy.Documents.Where(c => c.Attributes.Count() > 0))
            {
                // Standards are loaded once per document and then matched by type in memory.
                var standards = d.GetTable<FileStandard>().Where(c => c.FileID == doc.ID).ToList();
                int docScore = 0;
                int docCount = 0;
                foreach (var attr in doc.Attributes)
                {
                     
                        // Attributes tagged SPECIFICATION are neither scored nor stored, and they
                        // do not count towards docCount.
                        if(attr.Tag is string && ((string)attr.Tag) == "SPECIFICATION")
                            continue;
                        var rule = attr.RuleObject;
                        // Deleting before inserting makes a rerun replace the previous rows for
                        // this file and attribute type.
                        d.GetTable<InstanceResult>().Where(c => c.FileID == doc.ID).Where(c => c.Type == attr.Typ).Delete();

                        if (attr.Areas == null) attr.Areas = new List<EntityArea>();
                        var standardValue = standards.Where(c => c.Type == attr.Typ).FirstOrDefault();
                        int coeff = 0;
                        // Without a standard, an empty spelling scores 100 (nothing expected,
                        // nothing found) and any found value scores 0. With a standard, only an
                        // exact area match scores 100.
                        if (standardValue == null)
                        {
                            if (string.IsNullOrEmpty(attr.Spelling))
                            {
                                coeff = 100;
                            }
                        }
                        else
                        {
                            // Both bounds must be set and some area must match them exactly; for a
                            // standard 10–25, an area 10–25 scores 100, while 10–24 or a standard
                            // with a null bound scores 0.
                            if (standardValue.From != null && standardValue.To != null && 
                                (from c in attr.Areas where c.From == standardValue.From.Value && c.To == standardValue.To.Value select c).Count() > 0)
                            {
                                coeff = 100;
                            }
                        }
                        docCount++;
                        docScore += coeff;
                        var res = new InstanceResult()
                        {
                            ID = Guid.NewGuid(),
                            FileID = doc.ID,
                            InstanceID = instance.ID,
                            Type = attr.Typ,
                            Value = attr.Spelling,
                            Score = coeff
                        };
                        d.Insert(res);
                        foreach (var area in attr.Areas)
                        {
                            d.Insert(new InstanceResultArea()
                            {
                                From = area.From,
                                To = area.To,
                                ID = Guid.NewGuid(),
                                InstanceResultID = res.ID
                            });
                        }
                    }
                // Integer average per document; scores 100, 0 and 100 give 200 / 3 = 66.
                docScore = docCount == 0 ? 0 : docScore / docCount;
                score += docScore;
                count++;
            }
            // The instance score is the integer average of document scores, or 0 when no document
            // has attributes.
            score = count == 0 ? 0 : score / count;
            d.GetTable<MILENEX.Data.Instance>().Where(c => c.ID == instance.ID)
                .Set(c => c.Score, score).Update();
        }

        /// <summary>
        /// Adds empty placeholder attributes to a document, and matching empty-text group entries,
        /// when it carries none of the given types.
        /// </summary>
        public void fill(DocumentProxy doc, string[] values, Dictionary<string, List<Version1.Group>> groups)
        {
            // All or nothing: if any one of the given types is already present, none of them is
            // added, which is why callers pass related names together or one at a time.
            if (doc.Attributes.Where(c => values.Contains(c.Typ)).Count() == 0)
            {
                foreach (var val in values)
                {
                    doc.Attributes.Add(new EntityProxy()
                    {
                        DocumentID = doc.ID,
                        ID = Guid.NewGuid(),
                        Typ = val,
                        Spelling = "",
                    });
                    if(!groups.ContainsKey(val))
                        groups.Add(val, new List<Version1.Group>());
                    // At most one empty-text group entry is kept per document and type, so
                    // repeated calls for the same type do not add duplicates.
                    if (groups[val].Count(c => c.DocumentID == doc.ID && c.InnerText == "") == 0)
                    {
                        Version1.Group gr = new Version1.Group()
                        {
                            DocumentID = doc.ID,
                            Text = "",
                            InnerText = ""
                        };
                        groups[val].Add(gr);
                    }
                }
            }
        }
    }
}
