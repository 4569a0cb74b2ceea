using JsonLogic.Net;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    /// <summary>
    /// Evaluates a JSON-logic rule against a filter data object; "var" reads its properties.
    /// </summary>
    public class LogicProcessor
    {
        public object Evaluate(JToken rule, IEvritraFilterDataProvidor data)
        {
            return new JsonLogicEvaluator(EvaluateOperators.Default).Apply(rule, data);
        }
    }
}
