/*
 * Pairs a filter rule action with an optional parameter kept as text; numeric overloads convert
 * the number with ToString, and the one-argument form leaves Param null, which
 * RuleBasedFilterBuilder then omits from the XML.
 */
using Renvolia.Watchdoc.Filters;

namespace Renvolia.Watchdoc.Configuration
{
    public struct Rule
    {
        public RuleAction Action;
        public string Param;

        public Rule(RuleAction action)
        {
            this.Action = action;
            this.Param = null;
        }

        public Rule(RuleAction action, string param)
        {
            this.Action = action;
            this.Param = param;
        }

        public Rule(RuleAction action, int param)
        {
            this.Action = action;
            this.Param = param.ToString();
        }

        public Rule(RuleAction action, long param)
        {
            this.Action = action;
            this.Param = param.ToString();
        }
    }
}
