// Stand-in for the systems-management server's SDK (DesiredConfigurationManagement expressions and
// rules): plain data holders, not the real product. The server evaluates rules on the clients; the
// stand-in only keeps them.
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement;
using Microsoft.ConfigurationManagement.DesiredConfigurationManagement.ExpressionOperators;
using Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions;

namespace Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Expressions
{
    public enum DataType { String, Int64 }

    public abstract class ExpressionBase { }

    public class Expression : ExpressionBase
    {
        public Expression(ExpressionOperator expressionOperator, CustomCollection<ExpressionBase> operands)
        {
            Operator = expressionOperator;
            Operands = operands;
        }

        public ExpressionOperator Operator { get; }
        public CustomCollection<ExpressionBase> Operands { get; }
    }

    public class ConstantValue : ExpressionBase
    {
        public ConstantValue(DataType dataType) : this(null, dataType) { }

        public ConstantValue(string value, DataType dataType)
        {
            Value = value;
            DataType = dataType;
        }

        public string Value { get; set; }
        public DataType DataType { get; }
    }

    public class SettingReference : ExpressionBase
    {
        public SettingReference(string authoringScopeId, string logicalName, int version, string settingLogicalName,
            DataType dataType, ConfigurationItemSettingSourceType sourceType, bool isUserContext)
        {
            AuthoringScopeId = authoringScopeId;
            LogicalName = logicalName;
            Version = version;
            SettingLogicalName = settingLogicalName;
            DataType = dataType;
            SourceType = sourceType;
            IsUserContext = isUserContext;
        }

        public string AuthoringScopeId { get; }
        public string LogicalName { get; }
        public int Version { get; }
        public string SettingLogicalName { get; }
        public DataType DataType { get; }
        public ConfigurationItemSettingSourceType SourceType { get; }
        public bool IsUserContext { get; }
        public ConfigurationItemSettingMethodType MethodType { get; set; }
    }

    public class RuleExpression : ExpressionBase
    {
        public RuleExpression(string ruleId)
        {
            RuleId = ruleId;
        }

        public string RuleId { get; }
    }

    public class OperatingSystemExpression : ExpressionBase
    {
        public OperatingSystemExpression(ExpressionOperator expressionOperator, CustomCollection<RuleExpression> operands)
        {
            Operator = expressionOperator;
            Operands = operands;
        }

        public ExpressionOperator Operator { get; }
        public CustomCollection<RuleExpression> Operands { get; }
    }
}

namespace Microsoft.SystemsManagementServer.DesiredConfigurationManagement.Rules
{
    public class Rule
    {
        public Rule(string id, NoncomplianceSeverity severity, Annotation annotation, Expression expression)
        {
            Id = id;
            Name = id;
            Severity = severity;
            Annotation = annotation;
            Expression = expression;
        }

        public string Id { get; }
        public string Name { get; set; }
        public NoncomplianceSeverity Severity { get; }
        public Annotation Annotation { get; }
        public Expression Expression { get; }
        /// <summary>The expected value side of the rule's expression.</summary>
        public ExpressionBase SecondOperand => Expression.Operands.Count > 1 ? Expression.Operands[1] : null;
        public bool MarkRuleNonCompliantWhenSettingIsMissing { get; set; }
    }

    public class PlatformApplicabilityConditionRule
    {
        public PlatformApplicabilityConditionRule(OperatingSystemExpression expression)
        {
            Expression = expression;
        }

        public OperatingSystemExpression Expression { get; }
    }
}
