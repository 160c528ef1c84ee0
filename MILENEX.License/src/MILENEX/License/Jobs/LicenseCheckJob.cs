using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.PostgreSQL;
using Microsoft.Extensions.Configuration;
using Quartz;
using CALLAREL.Core.Extension;
using System.Threading.Tasks;

namespace MILENEX.License.Jobs
{
    /// <summary>
    /// Quartz job for scheduled checks.
    /// </summary>
    public class LicenseCheckJob : IJob
    {
        /// <summary>
        /// Each run checks the licence and records the check (LicenseChecker1.CheckLicense).
        /// </summary>
        public Task Execute(IJobExecutionContext context)
        {
            return Task.Factory.StartNew(() =>
            {
                LicenseChecker1.CheckLicense();
            });
        }
    }
}
