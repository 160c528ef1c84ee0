/*
 * Holds a replaceable IAction and, in MakeAction, hands the argument array to the one method
 * matching the action's abstract kind.
 */
using System;

namespace Loader
{
    public class Context
    {
        public IAction Action
        {
            // The getter is protected, so outside callers can swap the action but only subclasses
            // can read it.
            protected get;
            set;
        }

        public Context(IAction action)
        {
            this.Action = action;
        }

        public void MakeAction(string[] args)
        {
            // Each kind is a separate abstract class, so at most one branch runs; a null or other
            // IAction does nothing.
            if (this.Action is RuleAddAction)
            {
                ((RuleAddAction)this.Action).AddRule(args);
            }

            if (this.Action is RuleUpdateConfigurationAction)
            {
                ((RuleUpdateConfigurationAction)this.Action).UpdateConfiguration(args);
            }

            if (this.Action is DocumentAction)
            {
                ((DocumentAction)this.Action).GenaratePlaintext(args);
            }

            if (this.Action is MigrateToDownVersionAction)
            {
                ((MigrateToDownVersionAction)this.Action).MigrateToDownVersion(args);
            }

            if (this.Action is MigrateToVersionAction)
            {
                ((MigrateToVersionAction)this.Action).MigrateToVersion(args);
            }
        }
    }
}
