/*
 * Runs one stored rule as a step in a chain of statements described by JSON. Init reads the rule
 * and config ids from its token, loads both records with their related data from PostgreSQL and
 * keeps the next token. When both records are found, it resolves the rule's type by name and
 * builds an instance whose config takes the stored values. ExecuteStatement then runs the rule on
 * the source of analysis, marks the annotations it added with this config, and updates the shared
 * variables list. Init must run first, since the rule and both records are null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.PostgreSQL;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using MILENEX.Data;
using MILENEX.Process.Core;
using MILENEX.Rule;
using Type = System.Type;

namespace MILENEX.Process.Core.Statements
{
    public class RuleExecute : IStatement
    {
        public RuleBase Rule { get; set; }
        public RuleConfigBase RuleConfig { get; set; }
        public IConfiguration Configuration { get; set; }
        Guid RuleID { get; set; }
        Guid RuleConfigID { get; set; }
        public MILENEX.Data.Rule RuleData { get; set; }
        public MILENEX.Data.RuleConfig RuleConfigData { get; set; }
        public JToken NextStatement { get; set; }
        public string Name => "выполнение правила";
        public string Code => "rule-execute";
        public Type RuleType { get; set; }
        public Type RuleConfigType { get; set; }
        public void CreateRuleType()
        {
            // The type is looked up by the full name stored with the rule record; a null result
            // leaves nothing to instantiate, so the step fails with instructions to restart the
            // process instance or reload the rule.
            RuleType = Lib.GetTypeFromAssembly(this.RuleData.RuleType.FullName);
            if (RuleType == null)
            {
                throw new Exception(this.RuleData.RuleType.FullName + " не найден, попробуйте 1. отключить и включить instance процесса 2. заново загрузить правило в платформу и добавить его в процесс");
            }
        }
        public void CreateRule()
        {
            // Activator.CreateInstance(Type) needs a public parameterless constructor; the config
            // type is taken from the new instance's default Config, so the stored values are
            // written into that same object.
            this.Rule = (RuleBase)Activator.CreateInstance(RuleType);
            RuleConfigType = this.Rule.Config.GetType();
            // The stored configuration replaces the defaults, as the Loader does for configurations.
            using (DataConnection d = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), Configuration["ConnectionString"]))
                Lib.SetObject(RuleConfigType, d, this.Rule.Config, RuleConfigData.Object, RuleData.ConfigType.Properties);
        }
        
        // выполнение правила
        public void ExecuteStatement(ISourceOfAnalysis sofa, List<object> variables)
        {
            // An inactive rule returns before processing, so the variables list and the
            // annotations are left untouched.
            if (this.RuleData.Status == RuleStatus.InActive)
            {
                Console.WriteLine("Правило отключаем");
                
                return;
            }
            
            // тут выполняем правило
            this.Rule.Process(sofa, null);
            
            // Marking runs after Process, so the annotations the rule just added are the ones
            // still without a config id.
            this.SetEntityType(sofa);
            
            try{
                // Slot 0 holds the annotation count after the previous step and slot 1 the
                // annotations added since; with 3 stored and 5 present, slot 1 becomes the 2
                // annotations at indexes 3 and 4 and slot 0 becomes 5. Any exception here, such as
                // a non-int slot 0 or fewer annotations than the stored count, is discarded.
                if(variables.Count == 2)
                {   
                    variables[1] = sofa.Annotations.GetRange((int)variables[0],sofa.Annotations.Count - (int)variables[0]);
                    variables[0] = sofa.Annotations.Count;
                }
                else
                {
                    // With fewer than two entries, the current count and the whole annotation list
                    // are appended.
                    variables.Add(sofa.Annotations.Count);
                    variables.Add(sofa.Annotations);
                }
            }
            catch(Exception)
            {
                
            }
        }
        
        private void SetEntityType(ISourceOfAnalysis sofa)
        {
            // The annotations not yet marked with a rule config are the ones added since the
            // previous rule. Each is marked with this config; an aspect code that this config
            // links becomes that link's id with its problem, as SofaManager reads them.
            foreach (var anno in sofa.Annotations.Where(c => !c.Properties.ContainsKey("ruleConfigId")))
            {
                anno.SetProperty("ruleConfigId", RuleConfigData.ID.ToString());
                // The first link whose entity type name equals the annotation's aspect wins; with
                // no match the annotation keeps its aspect but is still marked.
                var entityType = RuleConfigData.EntityTypes.FirstOrDefault(c => c.RuleEntityType.EntityTypeName == anno.Aspect);
                if (entityType == null)
                    continue;
                anno.Aspect = entityType.ID.ToString();
                // A link without a problem stores a null problem id.
                anno.SetProperty("problemId", entityType.Problem?.ID.ToString());
            }
        }
        
        /// <summary>
        /// Returns the token kept by Init, or null when it found none, whatever the arguments.
        /// </summary>
        public JToken GetNextStatement(ISourceOfAnalysis sofa, List<object> variables)
        {
            return NextStatement;
        }
        
        // получить из Json параметры обработчика
        public void Init(JToken token, IConfiguration configuration)
        {
            Configuration = configuration;
            
            // A missing key or a non-GUID value throws here, before any data is loaded.
            RuleID = Guid.Parse(token["rule"].ToString());
            RuleConfigID = Guid.Parse(token["config"].ToString());
            
            initData();

            // The next token is kept only when "next" has children and its inner "next" is
            // non-empty; otherwise NextStatement stays null.
            if (token["next"].HasValues && !string.IsNullOrEmpty(token["next"]["next"].ToString()))
            {
                NextStatement = token["next"]["next"];
            }
            // If either record was not found, no rule is built and Rule stays null.
            if (this.RuleData != null && this.RuleConfigData != null)
            {
                CreateRuleType();
                CreateRule();
            }
        }

        private void initData()
        {
            using (DataConnection d = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), Configuration["ConnectionString"]))
            {
                // Loads the config type's properties, the rule type and the entity types that
                // CreateRuleType and CreateRule read; FirstOrDefault gives null when no row
                // matches.
                RuleData = d.GetTable<MILENEX.Data.Rule>().LoadWith(c => c.ConfigType.Properties[0].PropertyType).LoadWith(c => c.RuleType).LoadWith(c => c.EntityTypes[0].EntityType).Where(c => c.ID == RuleID).FirstOrDefault();
                // Loads the entity type links with their problems and the stored object values
                // that SetEntityType and SetObject use.
                RuleConfigData = d.GetTable<MILENEX.Data.RuleConfig>().LoadWith(c => c.Process).LoadWith(c => c.EntityTypes[0].RuleEntityType.EntityType).LoadWith(c => c.EntityTypes[0].Problem).LoadWith(c => c.Object.Type).LoadWith(c => c.Object.Values[0].Property).LoadWith(c => c.UserConfig).Where(c => c.ID == RuleConfigID).FirstOrDefault();
            }
        }
    }
}
