/*
 * Runs one licence check through a shared static validator and records the outcome in the
 * database. CheckLicense stores the result in the static LicenseCheckResult property, then inserts
 * a LicenseCheckInfo row holding the current time and the pass flag. Validator and Configuration
 * must be assigned before it runs; if Validator is null, the result is a failed one rather than an
 * error.
 */
using System;
using System.Security.Cryptography.Xml;
using Quartz;
using CALLAREL.Core.Extension;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using LinqToDB.DataProvider.PostgreSQL;
using LinqToDB;
using LinqToDB.Data;
using MILENEX.Data;

namespace MILENEX.License
{
    public static class LicenseChecker1
    {
        private static DateTime LastCheckTime = DateTime.MinValue;

        public static LicenseCheckResult LicenseCheckResult {get;set;}
        public static LicenseValidator Validator { get; set; }
        public static IConfiguration Configuration { get; set; }

        public static void CheckLicense()
        {
            // Any exception, from the validator or the database, is discarded. The property then
            // keeps its last assigned value, and a row is inserted only if every earlier step
            // succeeded.
            try
            {
                if (Validator != null)
                {
                    LicenseCheckResult = Validator.AssertValidLicense();
                    LastCheckTime = DateTime.Now;
                }
                else
                {
                    LicenseCheckResult = new LicenseCheckResult(false, "Не удалось проверить лицензию");
                }

                // LicenseValidator reads back the newest LastCheckDate written here as the latest
                // check time, so each run moves that reference point forward.
                using (var dc = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), Configuration["ConnectionString"]))
                {
                    dc.Insert(new LicenseCheckInfo()
                    {
                        ID = Guid.NewGuid(),
                        LastCheckDate = DateTime.Now,
                        HasLicense = LicenseCheckResult.HasLicense
                    });
                }
            }
            catch
            {
            }
        }
    }
}
