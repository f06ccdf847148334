// Stand-in for the systems-management server's SDK (DesiredConfigurationManagement expressions and
// rules): plain data holders, not the real product. The server evaluates rules on the clients; the
// stand-in keeps only what its callers read back (a rule's name and expected value).
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement.ExpressionOperators;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions;

namespace Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions
{
    public enum DataType { String, Int64 }

    public abstract class ExpressionBase { }

    public class Expression : ExpressionBase
    {
        /// <summary>
        /// The operator argument is dropped and only the operands are kept, whereas the SDK's
        /// Expression also exposes its operator.
        /// </summary>
        public Expression(ExpressionOperator expressionOperator, CustomCollection<ExpressionBase> operands)
        {
            Operands = operands;
        }

        public CustomCollection<ExpressionBase> Operands { get; }
    }

    public class ConstantValue : ExpressionBase
    {
        public ConstantValue(DataType dataType) : this(null, dataType) { }

        public ConstantValue(string value, DataType dataType)
        {
            Value = value;
        }

        public string Value { get; set; }
    }

    public class SettingReference : ExpressionBase
    {
        /// <summary>
        /// Every argument is discarded in this stub, while the SDK's SettingReference keeps the
        /// scope, item, version and setting it names.
        /// </summary>
        public SettingReference(string authoringScopeId, string logicalName, int version, string settingLogicalName,
            DataType dataType, ConfigurationItemSettingSourceType sourceType, bool isUserContext) { }

        public ConfigurationItemSettingMethodType MethodType { get; set; }
    }

    public class RuleExpression : ExpressionBase
    {
        public RuleExpression(string ruleId) { }
    }

    public class OperatingSystemExpression : ExpressionBase
    {
        public OperatingSystemExpression(ExpressionOperator expressionOperator, CustomCollection<RuleExpression> operands) { }
    }
}

namespace Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Rules
{
    public class Rule
    {
        public Rule(string id, NoncomplianceSeverity severity, Annotation annotation, Expression expression)
        {
            Name = id;
            Expression = expression;
        }

        public string Name { get; set; }
        public Expression Expression { get; }
        /// <summary>The expected value side of the rule's expression.</summary>
        public ExpressionBase SecondOperand => Expression.Operands.Count > 1 ? Expression.Operands[1] : null;
        public bool MarkRuleNonCompliantWhenSettingIsMissing { get; set; }
    }

    public class PlatformApplicabilityConditionRule
    {
        public PlatformApplicabilityConditionRule(OperatingSystemExpression expression) { }
    }
}
