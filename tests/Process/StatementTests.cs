using System;
using System.Collections.Generic;
using System.Linq;
using LinqToDB;
using MILENEX.Data;
using MILENEX.Process.Core.Statements;
using MILENEX.Rule;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MILENEX.Tests.Process
{
    public class StatementTests
    {
        /// <summary>
        /// A minimal rule: one annotation of aspect "aspect1" per run.
        /// </summary>
        public class AspectRule : RuleBase
        {
            public override RuleConfigBase Config { get; } = new RuleConfigBase { Title = "Аспект" };

            public override void Process(ISourceOfAnalysis sofa, System.ComponentModel.ProgressChangedEventHandler progress = null)
            {
                sofa.Annotations.Add(new MILENEX.Rule.Annotation(this, sofa.Documents[0], "aspect1"));
            }
        }

        /// <summary>
        /// Each argument becomes content of the object, so Node(new JProperty("a", 1)) gives
        /// {"a":1}.
        /// </summary>
        static JObject Node(params object[] content) => new JObject(content);

        [Fact]
        public void StartHandsOnTheNextStatementAndEndsAnEmptyChain()
        {
            var next = Node(new JProperty("rule", Guid.NewGuid()));
            var start = new Start();
            // Start reads the statement at next.next, which here is the rule node; it must come
            // back as the same instance.
            start.Init(Node(new JProperty("next", Node(new JProperty("next", next)))), TestSettings.Configuration);
            var last = new Start();
            // An empty string in place of the inner next ends the chain, so GetNextStatement
            // returns null.
            last.Init(Node(new JProperty("next", Node(new JProperty("next", "")))), TestSettings.Configuration);

            Assert.Same(next, start.GetNextStatement(null, new List<object>()));
            Assert.Null(last.GetNextStatement(null, new List<object>()));
        }

        /// <summary>
        /// Rows of a rule of type AspectRule with one config; its aspect "aspect1" is linked to a
        /// problem; a title given is stored in the config's object. Returns the RuleExecute node.
        /// </summary>
        internal static JObject AddRule(RuleStatus status, out Guid ruleConfigId, out Guid aspectId, out Guid problemId, string title = null)
        {
            // FullName comes from typeof, so this nested class is stored with its "+" separator,
            // matching its runtime type name.
            var ruleType = new MILENEX.Data.Type { ID = Guid.NewGuid(), Name = "AspectRule", FullName = typeof(AspectRule).FullName };
            var configType = new MILENEX.Data.Type { ID = Guid.NewGuid(), Name = "RuleConfigBase", FullName = typeof(RuleConfigBase).FullName };
            var rule = new MILENEX.Data.Rule { ID = Guid.NewGuid(), Name = "Аспект", RuleTypeID = ruleType.ID, ConfigTypeID = configType.ID, Status = status };
            var link = new RuleEntityType { ID = Guid.NewGuid(), EntityTypeName = "aspect1", RuleID = rule.ID };
            var problem = new Problem { ID = Guid.NewGuid(), Name = "Проблема", RaitingResetDate = DateTimeOffset.UtcNow };
            var obj = new MILENEX.Data.Object { ID = Guid.NewGuid(), TypeID = configType.ID };
            var config = new RuleConfig { ID = Guid.NewGuid(), RuleID = rule.ID, ProcessID = Guid.NewGuid(), ObjectID = obj.ID, RaitingResetDate = DateTimeOffset.UtcNow };
            var aspect = new RuleConfigEntityType { ID = Guid.NewGuid(), RuleConfigID = config.ID, RuleEntityTypeID = link.ID, ProblemID = problem.ID };
            using (var db = TestSettings.Open())
            {
                db.Insert(ruleType);
                db.Insert(configType);
                db.Insert(rule);
                db.Insert(link);
                db.Insert(problem);
                db.Insert(config);
                db.Insert(aspect);
                db.Insert(obj);
                // Without a title the config object gets no values, so the rule keeps its default
                // title "Аспект".
                if (title != null)
                {
                    var property = new Property { ID = Guid.NewGuid(), Name = "Title", DisplayName = "Title", TypeID = configType.ID, TypeName = "System.String", IsList = false };
                    db.Insert(property);
                    // The value is stored as JSON text, so the string is kept with its surrounding
                    // quotes.
                    db.Insert(new ObjectValue { ID = Guid.NewGuid(), ObjectID = obj.ID, PropertyID = property.ID, Value = JsonConvert.SerializeObject(title) });
                }
            }
            (ruleConfigId, aspectId, problemId) = (config.ID, aspect.ID, problem.ID);
            // The inner next is an empty string, so the chain ends after this rule.
            return Node(new JProperty("rule", rule.ID), new JProperty("config", config.ID), new JProperty("next", Node(new JProperty("next", ""))));
        }

        [Fact]
        public void InactiveRuleIsSkipped()
        {
            var statement = new RuleExecute();
            statement.Init(AddRule(RuleStatus.InActive, out _, out _, out _), TestSettings.Configuration);
            var variables = new List<object>();

            // The rule would need a sofa; a skipped one never touches it.
            statement.ExecuteStatement(null, variables);

            // The rule is created at Init even when its status is InActive.
            Assert.IsType<AspectRule>(statement.Rule);
            Assert.Empty(variables);
        }
    
        [Fact]
        public void RuleExecuteRunsItsRuleAndHandsOnTheAnnotationsItAdded()
        {
            var sofa = new SourceOfAnalysis();
            // AspectRule annotates Documents[0], so the sofa needs at least one document.
            sofa.Documents.Add(new Document { Id = "d1", FileName = "d1.txt", PlainText = "Договор аренды склада." });
            var first = new RuleExecute();
            first.Init(AddRule(RuleStatus.Active, out var firstConfig, out var firstAspect, out var firstProblem), TestSettings.Configuration);
            var second = new RuleExecute();
            second.Init(AddRule(RuleStatus.Active, out var secondConfig, out var secondAspect, out var secondProblem), TestSettings.Configuration);
            var variables = new List<object>();

            first.ExecuteStatement(sofa, variables);
            second.ExecuteStatement(sofa, variables);

            // Both statements share one list. After the second run, index 1 holds only the
            // annotation that run added, not the first one.
            Assert.Equal(2, variables[0]);
            var added = Assert.Single((List<MILENEX.Rule.Annotation>)variables[1]);
            Assert.Same(sofa.Annotations[1], added);
            // Each annotation carries the ids of the config whose rule added it.
            Assert.Equal(new[] { firstAspect, firstProblem, firstConfig }.Select(c => c.ToString()),
                new[] { "aspect", "problemId", "ruleConfigId" }.Select(sofa.Annotations[0].GetProperty));
            Assert.Equal(new[] { secondAspect, secondProblem, secondConfig }.Select(c => c.ToString()),
                new[] { "aspect", "problemId", "ruleConfigId" }.Select(added.GetProperty));
        }

        [Fact]
        public void RuleExecuteRunsItsRuleWithItsStoredConfiguration()
        {
            var sofa = new SourceOfAnalysis();
            sofa.Documents.Add(new Document { Id = "d1", FileName = "d1.txt", PlainText = "Покупатель оплачивает товар." });
            var statement = new RuleExecute();
            statement.Init(AddRule(RuleStatus.Active, out _, out _, out _, "Покупатель"), TestSettings.Configuration);

            statement.ExecuteStatement(sofa, new List<object>());

            // AspectRule's default title is "Аспект"; the annotation carries the stored one.
            Assert.Equal("Покупатель", sofa.Annotations.Single().RuleTitle);
        }
    }
}
