/*
 * Marks the start of a statement chain: it does no work and only hands on the next token that Init
 * read.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using MILENEX.Rule;

namespace MILENEX.Process.Core.Statements
{
    public class Start : IStatement
    {
        public JToken NextStatement { get; set; }
        public string Name => "начало";
        public string Code => "start";

        // ничего не выполняем, только возвращаем первое выражение
        public void ExecuteStatement(ISourceOfAnalysis sofa, List<object> variables)
        {
        }

        public JToken GetNextStatement(ISourceOfAnalysis sofa, List<object> variables)
        {
            return NextStatement;
        }

        public void Init(JToken token, IConfiguration configuration)
        {
            // The next token is kept only when "next" has children and its inner "next" is
            // non-empty; otherwise the chain has no next statement.
            if (token["next"].HasValues && !string.IsNullOrEmpty(token["next"]["next"].ToString()))
            {
                NextStatement = token["next"]["next"];
            }
        }
    }
}
