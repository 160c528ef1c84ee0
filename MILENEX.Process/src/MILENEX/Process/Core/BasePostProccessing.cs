using System;
using System.Collections.Generic;
using LinqToDB.Data;
using MILENEX.Data;
using MILENEX.Rule;
using Annotation = MILENEX.Rule.Annotation;

namespace MILENEX.Process.Core
{
    /// <summary>
    /// Base of the post-processing plug-ins: a plug-in turns the analysed sofa into its proxy type
    /// (Execute) and stores its results (AfterExecute). RuleManager registers the classes that
    /// derive from it.
    /// </summary>
    public abstract class BasePostProccessing<T> : IPostProcessing<T>
    {
        public abstract T Execute(ISourceOfAnalysis sofa, Instance instance, List<Tuple<string, Dictionary<string, string>>> log);

        public abstract void AfterExecute(DataConnection d, Instance instance, T sofaProxy, List<string> exclude);

        /// <summary>
        /// The rule shown for an annotation's proxy: the title of the rule that added it.
        /// </summary>
        public virtual string FillRuleForAnnotationProxy(Instance instance, Annotation item)
        {
            return item.RuleTitle;
        }
    }
}
