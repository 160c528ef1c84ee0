/*
 * Loads an SDK package record by ID from PostgreSQL, opens its zip file under the configured
 * module path and loads every .dll entry into the current app domain. It then instantiates a named
 * engine type from the core logic assembly by reflection to read its Version string. Finally, it
 * either stores that version on the record or deletes the record. All steps share one database
 * connection and must run in this order, because the final update or delete depends on the version
 * read from the archive.
 */
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.PostgreSQL;
using Microsoft.Extensions.Logging;
using MILENEX.Data;
using MILENEX.Process.Core;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace Loader.Actions
{
    public class SDKManager
    {
        /// <summary>
        /// Returns without any change when no record has this ID.
        /// </summary>
        public static void Load(Guid ID, ILogger logger)
        {
            SDKFile file = null;
            string connectionString = Program.Configuration["ConnectionString"];
            string ModulePath = Program.Configuration["ModulePath"];
            using (DataConnection db = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), connectionString))
            {
                // FirstOrDefault yields null when no row matches, which the next check handles.
                file = db.GetTable<SDKFile>().Where(X => X.ID == ID).FirstOrDefault();
                if (file == null)
                {
                    logger.LogInformation(String.Format("file SDK ID={0} не найден", ID));
                    return;
                }
                string filePath = Path.Combine(ModulePath, file.FileName);

                using (FileStream fileStream = new FileStream(filePath, FileMode.OpenOrCreate))
                {
                    using (ZipArchive archive = new ZipArchive(fileStream))
                    {
                        Assembly assembly = null;
                        // Only entries whose full name ends in ".dll" (case-sensitive) are loaded.
                        // Each is copied into memory first, because AppDomain.Load takes a byte
                        // array.
                        foreach (ZipArchiveEntry entry in archive.Entries.Where(c=> c.FullName.EndsWith(".dll")))
                        {
                            MemoryStream mem = new MemoryStream();
                            Lib.CopyStream(entry.Open(), mem);
                            // The core logic assembly is kept so the engine type can be found in
                            // it. The other DLLs are loaded so its dependencies resolve. If
                            // several entries match, the last one wins.
                            if (entry.FullName.EndsWith("MILENEX.Logic.Core.dll", StringComparison.OrdinalIgnoreCase))
                            {
                                assembly= AppDomain.CurrentDomain.Load(mem.ToArray());
                            }
                            else
                            {
                                AppDomain.CurrentDomain.Load(mem.ToArray());
                            }
                        }
                        try
                        {
                            // GetTypes throws ReflectionTypeLoadException when some types fail to
                            // load, and the outer catch handles that.
                            System.Type t = assembly.GetTypes().Where(x => x.FullName == "MILENEX.Rule.Engine").FirstOrDefault();
                            var o = Activator.CreateInstance(t);
                            try
                            {
                                // If reading Version fails, file.Version keeps the value loaded
                                // from the database.
                                file.Version = (string)t.GetProperty("Version")
                                    .GetMethod.Invoke(o, null);
                            }
                            catch (Exception)
                            {

                            }

                        }
                        catch (Exception e)
                        {
                            // Only type-load failures are rethrown, carrying the first loader
                            // exception's message. Other exceptions are swallowed, and the method
                            // goes on to the version check.
                            if (e is ReflectionTypeLoadException)
                            {
                                ReflectionTypeLoadException re = e as ReflectionTypeLoadException;
                                Exception[] excepts = re.LoaderExceptions;
                                throw new Exception(excepts.FirstOrDefault().Message);
                            }
                        }
                    }
                }
                // The count leaves out this record itself, whatever its stored version.
                // Any match sends the record to deletion as a duplicate.
                if (db.GetTable<SDKFile>().Where(c => c.Version == file.Version && c.ID != file.ID).Count() == 0)
                {
                    // Only the Version column is written.
                    db.GetTable<SDKFile>().Where(c => c.ID == file.ID).Set(c => c.Version, file.Version).Update();
                }
                else
                {
                    db.GetTable<SDKFile>().Where(c => c.ID == file.ID).Delete();
                }


            }
        }
    }
}
