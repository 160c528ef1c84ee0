/*
 * Migration contract: a rule name, a version, apply and revert steps, and the MigrationMeta change
 * lists they produce.
 */
using System.Collections.Generic;
using System.Data;

namespace MILENEX.Rule.Migration
{
    public interface IMigration
    {
        string GetRuleName();

        long GetVersion();

        List<MigrationMeta> GetApplyMeta();

        List<MigrationMeta> GetRevertMeta();

        void Apply();
        void Revert();
    }
}
