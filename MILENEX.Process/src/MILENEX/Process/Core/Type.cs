/*
 * Declares the shared contracts for running processes: the kinds of configuration fields,
 * post-processing of results, a process bound to a RabbitMQ channel and queue, storage of sources
 * of analysis, and the statement contract. Statements such as Start and RuleExecute implement
 * IStatement: Init reads one JSON token, ExecuteStatement acts on the source of analysis and the
 * shared variables list, and GetNextStatement returns the token for the following step.
 */
using System;
using MILENEX.Rule;
using System.Collections.Generic;
using LinqToDB.Data;
using MILENEX.Data;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Diagnostics;
using Newtonsoft.Json;
using Type = System.Type;
using Annotation = MILENEX.Rule.Annotation;

namespace MILENEX.Process.Core
{
	public enum FieldType
    {
        none,
        checkbox,
        combobox,
        number,
        date,
        text,
        source
	}
    public interface IPostProcessing<TISourceOfAnalysisProxy>
    {
        TISourceOfAnalysisProxy Execute(ISourceOfAnalysis sofa, Instance instance, List<Tuple<string, Dictionary<string, string>>> log);
        void AfterExecute(DataConnection d, Instance instance, TISourceOfAnalysisProxy sofaProxy, List<string> exclude);
        string FillRuleForAnnotationProxy(Instance instance, Annotation item);
    }
    public interface IProcess
    {
        EventingBasicConsumer Consumer { get; set; }
        string Queue { get; set; }
        ProcessResult Execute(ISourceOfAnalysis sofa, Dictionary<Type, object> sourceConfig);
        void Init(IModel channel, IConfiguration configuration, IProcessConfig config = null);
        IStatement StartStatement { get; set; }
    }
    public interface ISofaStore
    {
        string Save(ISourceOfAnalysis sofa);
        ISourceOfAnalysis GetOne(Guid sofaId);
        List<ISourceOfAnalysis> GetAll();
    }
    public interface IStatement
    {
        string Name { get; }
        string Code { get; }
        /// <summary>
        /// The same variables list is passed to each statement, so one step can read what an
        /// earlier step stored.
        /// </summary>
        void ExecuteStatement(ISourceOfAnalysis sofa, List<object> variables);
        JToken GetNextStatement(ISourceOfAnalysis sofa, List<object> variables);
        void Init(JToken token, IConfiguration configuration);
    }
}
