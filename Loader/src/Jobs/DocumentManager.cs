/*
 * Extracts the plain text of a stored file. The file row gives a name under the configured
 * FilePath, the SDK engine parses it at text-only level, and the first document's text is written
 * back with status finish.
 */
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.PostgreSQL;
using MILENEX.Data;
using MILENEX.Rule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Loader.Jobs
{
    public class DocumentManager
    {
        public static void GeneratePlainText(Guid fileID)
        {
            var cs = Program.Configuration["ConnectionString"];
            var path = Program.Configuration["FilePath"];
            using (var db = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), cs))
            {
                MILENEX.Data.File file = db.GetTable<MILENEX.Data.File>().Where(x => x.ID == fileID).FirstOrDefault();
                string f = Path.Combine(path, file.FileName);
                List<IDocument> doc = SdkGlobal.Engine.CreateDocuments(f, null, AnalysisLevel.OnlyText, null);
                // If the engine yields no documents, the row is left untouched, and its status
                // never becomes finish.
                if(doc.Count > 0)
                {
                    db.GetTable<MILENEX.Data.File>()
                        .Where(c => c.ID == file.ID)
                        .Set(c => c.Data, doc[0].PlainText)
                        .Set(c => c.Status, "finish")
                        .Update();
                }
            }

        }
    }
}
