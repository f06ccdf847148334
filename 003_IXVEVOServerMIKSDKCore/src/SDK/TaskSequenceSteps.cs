/*
 * Builds Configuration Manager task sequence objects through a ConnectionManagerBase and saves a
 * sequence as a package. The expression builders produce WMI, folder and file checks, and
 * TaskSequenceCondition puts them into its Operands. That condition is set as
 * RunCommandLineAction.Conditions, and finished steps can be gathered into a TaskSequenceGroup.
 * Each builder caches the object its Get... method created, and Set... reuses it or creates one
 * first, so calling Get... is optional; calling Get... again replaces the cache with an empty
 * object. All the step and condition objects are embedded instances, created here without being
 * saved.
 */
using System;
using System.Collections.Generic;
using Microsoft.ConfigurationManagement.ManagementProvider;

namespace IXVEVO.Server.MIK.SDK
{
    // Builders of the task sequence objects (embedded instances of the SMS_TaskSequence_* classes).
    // Get... creates the object, Set... writes the builder's values into it and returns it.

    public enum ConditionOperators
    {
        /// <summary>
        /// Members are sent by name through ToString, so renaming one changes the DateTimeOperator
        /// or VersionOperator text the site receives. Equal, the first member, is also what a null
        /// version operator falls back to.
        /// </summary>
        Equal,
        NotEqual,
        Greater,
        GreaterEqual,
        Less,
        LessEqual
    }

    /// <summary>Creates and saves task sequences and their packages.</summary>
    public class MIKTaskSequence
    {
        /// <summary>
        /// The connection that creates every instance and runs SetSequence.
        /// </summary>
        private readonly ConnectionManagerBase connection;

        public MIKTaskSequence(ConnectionManagerBase connection)
        {
            this.connection = connection;
        }

        public IResultObject CreateTaskSequence()
        {
            // Returns an empty sequence, which the caller fills with steps before passing it to
            // CreateTaskSequencePackage.
            return connection.CreateEmbeddedObjectInstance("SMS_TaskSequence");
        }

        /// <summary>Saves the sequence as a new package; returns its PackageID, or null on failure.</summary>
        public string CreateTaskSequencePackage(string name, string description, string manufacturer, IResultObject sequence)
        {
            try
            {
                // The package is a regular instance rather than an embedded one. It is not saved
                // by itself but handed to SetSequence together with the sequence.
                IResultObject package = connection.CreateInstance("SMS_TaskSequencePackage");
                package["Name"].StringValue = name;
                package["Description"].StringValue = description;
                package["Manufacturer"].StringValue = manufacturer;
                Dictionary<string, object> parameters = new Dictionary<string, object> { { "TaskSequence", sequence }, { "TaskSequencePackage", package } };
                // SetSequence stores the sequence in the package and returns the saved object's
                // path. The ID is the text after '=' with its quotes trimmed, so the example path
                // below yields ABC00012.
                IResultObject result = connection.ExecuteMethod("SMS_TaskSequencePackage", "SetSequence", parameters);
                // SMS_TaskSequencePackage.PackageID="ABC00012"
                return result["SavedTaskSequencePackagePath"].StringValue.Split('=')[1].Trim('"', '\'');
            }
            catch (SmsException)
            {
                // Only SmsException becomes null; any other exception, such as an
                // IndexOutOfRangeException from a path without '=', reaches the caller.
                return null;
            }
        }
    }

    public class RunCommandLineAction
    {
        private readonly ConnectionManagerBase connection;
        private readonly string name, description, commandLine;
        /// <summary>
        /// The object created by GetCommandLineStep and filled by SetCommandLineStep; it stays null
        /// until one of them runs.
        /// </summary>
        private IResultObject step;

        public RunCommandLineAction(ConnectionManagerBase connection, string name, string description, string commandLine)
        {
            this.connection = connection;
            this.name = name;
            this.description = description;
            this.commandLine = commandLine;
        }

        /// <summary>The step's condition (SMS_TaskSequence_Condition); none runs it always.</summary>
        public IResultObject Conditions { get; set; }

        public IResultObject GetCommandLineStep()
        {
            step = connection.CreateEmbeddedObjectInstance("SMS_TaskSequence_RunCommandLineAction");
            return step;
        }

        public IResultObject SetCommandLineStep()
        {
            IResultObject action = step ?? GetCommandLineStep();
            action["Name"].StringValue = name;
            action["Description"].StringValue = description;
            action["CommandLine"].StringValue = commandLine;
            // Every step built here is enabled.
            action["Enabled"].BooleanValue = true;
            // When no condition is given, the Condition property is left as created.
            if (Conditions != null)
                action.SetSingleItem("Condition", Conditions);
            return action;
        }
    }

    /// <summary>A condition true when all its expressions are.</summary>
    public class TaskSequenceCondition
    {
        private readonly ConnectionManagerBase connection;
        /// <summary>
        /// Expression objects, as returned by the expression builders' Set... methods, kept in the
        /// order they were added.
        /// </summary>
        private readonly List<IResultObject> expressions = new List<IResultObject>();
        private IResultObject condition;

        public TaskSequenceCondition(ConnectionManagerBase connection)
        {
            this.connection = connection;
        }

        public void AddExpression(IResultObject expression)
        {
            expressions.Add(expression);
        }

        public IResultObject GetConditions()
        {
            condition = connection.CreateEmbeddedObjectInstance("SMS_TaskSequence_Condition");
            return condition;
        }

        public IResultObject SetConditions()
        {
            IResultObject result = condition ?? GetConditions();
            // Operands receives the expressions in the order they were added; if none were added,
            // it is given an empty list.
            result.SetArrayItems("Operands", expressions);
            return result;
        }
    }

    /// <summary>True when the WMI query returns an instance.</summary>
    public class TaskSequenceWMIQueryExpression
    {
        private readonly ConnectionManagerBase connection;
        private readonly string query, wmiNamespace;
        private IResultObject expression;

        public TaskSequenceWMIQueryExpression(ConnectionManagerBase connection, string query, string wmiNamespace)
        {
            this.connection = connection;
            this.query = query;
            this.wmiNamespace = wmiNamespace;
        }

        public IResultObject GetTaskSequenceWMIQueryExpression()
        {
            expression = connection.CreateEmbeddedObjectInstance("SMS_TaskSequence_WMIConditionExpression");
            return expression;
        }

        public IResultObject SetTaskSequenceWMIQueryExpression()
        {
            IResultObject result = expression ?? GetTaskSequenceWMIQueryExpression();
            result["Query"].StringValue = query;
            // The WMI namespace the query runs in, for example root\cimv2.
            result["Namespace"].StringValue = wmiNamespace;
            return result;
        }
    }

    /// <summary>True when the folder exists and its date compares to the given one as the operator says.</summary>
    public class TaskSequenceFolderConditionExpression
    {
        private readonly ConnectionManagerBase connection;
        private readonly DateTime dateTime;
        private readonly ConditionOperators dateTimeOperator;
        private readonly string path;
        private IResultObject expression;

        public TaskSequenceFolderConditionExpression(ConnectionManagerBase connection, DateTime dateTime, ConditionOperators dateTimeOperator, string path)
        {
            this.connection = connection;
            this.dateTime = dateTime;
            this.dateTimeOperator = dateTimeOperator;
            this.path = path;
        }

        public IResultObject GetFolderConditionExpression()
        {
            expression = connection.CreateEmbeddedObjectInstance("SMS_TaskSequence_FolderConditionExpression");
            return expression;
        }

        public IResultObject SetFolderConditionExpression()
        {
            IResultObject result = expression ?? GetFolderConditionExpression();
            result["Path"].StringValue = path;
            // The folder's date is compared against this value using the operator written on the
            // next line.
            result["DateTime"].DateTimeValue = dateTime;
            result["DateTimeOperator"].StringValue = dateTimeOperator.ToString();
            return result;
        }
    }

    /// <summary>True when the file exists and its version and date compare as given (a null version is not compared).</summary>
    public class TaskSequenceFileProperties
    {
        private readonly ConnectionManagerBase connection;
        private readonly string path, version;
        private readonly ConditionOperators? versionOperator;
        private readonly DateTime dateTime;
        private readonly ConditionOperators dateTimeOperator;
        private IResultObject expression;

        public TaskSequenceFileProperties(ConnectionManagerBase connection, string path, string version, ConditionOperators? versionOperator,
            DateTime dateTime, ConditionOperators dateTimeOperator)
        {
            this.connection = connection;
            this.path = path;
            this.version = version;
            this.versionOperator = versionOperator;
            this.dateTime = dateTime;
            this.dateTimeOperator = dateTimeOperator;
        }

        public IResultObject GetFileProperties()
        {
            expression = connection.CreateEmbeddedObjectInstance("SMS_TaskSequence_FileConditionExpression");
            return expression;
        }

        public IResultObject SetFileProperties()
        {
            IResultObject result = expression ?? GetFileProperties();
            result["Path"].StringValue = path;
            if (version != null)
            {
                result["Version"].StringValue = version;
                // If a version is given but versionOperator is null, GetValueOrDefault yields
                // Equal, so the text "Equal" is written.
                result["VersionOperator"].StringValue = versionOperator.GetValueOrDefault().ToString();
            }
            result["DateTime"].DateTimeValue = dateTime;
            result["DateTimeOperator"].StringValue = dateTimeOperator.ToString();
            return result;
        }
    }

    /// <summary>A group step holding the given steps in order.</summary>
    public class TaskSequenceGroup
    {
        private readonly ConnectionManagerBase connection;
        private readonly string name, description;
        /// <summary>
        /// Step objects as built by the Set... methods; they are written to Steps in list order.
        /// </summary>
        private readonly List<IResultObject> steps;

        public TaskSequenceGroup(ConnectionManagerBase connection, string name, string description, List<IResultObject> steps)
        {
            this.connection = connection;
            this.name = name;
            this.description = description;
            this.steps = steps;
        }

        public IResultObject CreateGroupStep()
        {
            // Unlike the other builders, the group is not cached: each call creates and fills a
            // new object.
            IResultObject group = connection.CreateEmbeddedObjectInstance("SMS_TaskSequence_Group");
            group["Name"].StringValue = name;
            group["Description"].StringValue = description;
            group["Enabled"].BooleanValue = true;
            group.SetArrayItems("Steps", steps);
            return group;
        }
    }
}
