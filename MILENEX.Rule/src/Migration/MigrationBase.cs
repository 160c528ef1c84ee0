/*
 * Drives a migration from data: Version, RuleName and a tree of MigrationProp entries in
 * ConfProps. Apply walks the tree to add sources and properties, and Revert walks it to delete
 * them.
 */
using System;
using System.Collections.Generic;
using MILENEX.Rule.Migration;

namespace MILENEX.Rule.Migration
{
    public class MigrationBase : BaseMigration
    {
        public Int64 Version;

        public string RuleName;

        public List<MigrationProp> ConfProps;

        public override long GetVersion()
        {
            return Version;
        }

        public override string GetRuleName()
        {
            return RuleName;
        }

        /// <summary>
        /// A node without Children becomes a typed property and so needs a non-null Typ. A node
        /// with Children becomes a source, and its children are recorded under that node's name.
        /// For example, a with child b yields AddSource a, then Add b in source a.
        /// </summary>
        private void appMP(MigrationProp mp, string parName = "")
        {
            if (mp.Children == null)
                AddConfig(mp.Name, mp.Typ, mp.DefValue, parName);
            else
            {
                AddSourceConfig(mp.Name, parName);
                foreach (var c in mp.Children)
                    appMP(c, mp.Name);
            }
        }

        public override void Apply()
        {
            if (ConfProps != null)
                foreach (var p in ConfProps)
                    appMP(p);
        }

        /// <summary>
        /// Children are deleted before their parent, the reverse of the order Apply used.
        /// </summary>
        private void revMP(MigrationProp mp, string parName = "")
        {
            if (mp.Children != null)
                foreach (var c in mp.Children)
                    revMP(c, mp.Name);
            DeleteConfig(mp.Name, parName);
        }

        public override void Revert()
        {
            if (ConfProps != null)
                foreach (var p in ConfProps)
                    revMP(p);
        }
    }
}
