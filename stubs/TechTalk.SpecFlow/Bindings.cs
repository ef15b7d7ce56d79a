// Stand-in for the host framework's runtime types: binding attributes, run contexts, bindings of an assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using TechTalk.SpecFlow.Bindings;
using TechTalk.SpecFlow.Bindings.Reflection;
using TechTalk.SpecFlow.Infrastructure;

namespace TechTalk.SpecFlow
{
    public enum ScenarioBlock
    {
        Given,
        When,
        Then,
        None
    }

    public enum StepDefinitionKeyword
    {
        Given,
        When,
        Then,
        And,
        But
    }

    /// <summary>
    /// SpecFlow's ScenarioExecutionStatus also has members such as BindingError and Skipped, which
    /// this stub lacks.
    /// </summary>
    public enum ScenarioExecutionStatus
    {
        OK,
        StepDefinitionPending,
        UndefinedStep,
        TestError
    }

    public class PendingStepException : Exception
    {
        public PendingStepException() : base("One or more step definitions are not implemented yet.") { }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public abstract class StepDefinitionBaseAttribute : Attribute
    {
        protected StepDefinitionBaseAttribute(string regex, StepDefinitionType type)
        {
            Regex = regex;
            Type = type;
        }

        public string Regex { get; }
        public StepDefinitionType Type { get; }
        public string Culture { get; set; }
    }

    public class GivenAttribute : StepDefinitionBaseAttribute
    {
        public GivenAttribute(string regex) : base(regex, StepDefinitionType.Given) { }
    }

    public class WhenAttribute : StepDefinitionBaseAttribute
    {
        public WhenAttribute(string regex) : base(regex, StepDefinitionType.When) { }
    }

    public class ThenAttribute : StepDefinitionBaseAttribute
    {
        public ThenAttribute(string regex) : base(regex, StepDefinitionType.Then) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public abstract class HookAttribute : Attribute
    {
        protected HookAttribute(HookType hookType)
        {
            HookType = hookType;
        }

        public HookType HookType { get; }
    }

    public class BeforeScenarioAttribute : HookAttribute
    {
        public BeforeScenarioAttribute() : base(HookType.BeforeScenario) { }
    }

    public class AfterScenarioAttribute : HookAttribute
    {
        public AfterScenarioAttribute() : base(HookType.AfterScenario) { }
    }

    public class Table
    {
        public Table(string[] header, IEnumerable<string[]> rows)
        {
            Header = header;
            Rows = rows.ToList();
        }

        public string[] Header { get; }
        public List<string[]> Rows { get; }

        public string ToString(bool headersOnly, bool withNewline)
        {
            var rows = new[] { Header }.Concat(headersOnly ? new string[0][] : Rows);
            return string.Join(Environment.NewLine, rows.Select(row => "| " + string.Join(" | ", row) + " |")) + (withNewline ? Environment.NewLine : "");
        }
    }

    public class FeatureInfo
    {
        public FeatureInfo(CultureInfo language, string title)
        {
            Language = language;
            Title = title;
        }

        public CultureInfo Language { get; }
        public string Title { get; }
    }

    public class ScenarioInfo
    {
        public ScenarioInfo(string title)
        {
            Title = title;
        }

        public string Title { get; }
    }

    public class FeatureContext
    {
        public FeatureContext(FeatureInfo featureInfo)
        {
            FeatureInfo = featureInfo;
        }

        public FeatureInfo FeatureInfo { get; }
        /// <summary>
        /// Always the feature's language in this stub; SpecFlow uses the configured binding culture
        /// when one is set and falls back to the feature language otherwise.
        /// </summary>
        public CultureInfo BindingCulture => FeatureInfo.Language;
    }

    public class ScenarioContext
    {
        public ScenarioContext(ScenarioInfo scenarioInfo)
        {
            ScenarioInfo = scenarioInfo;
        }

        public ScenarioInfo ScenarioInfo { get; }
        public ScenarioBlock CurrentScenarioBlock { get; set; } = ScenarioBlock.None;
        public ScenarioExecutionStatus ScenarioExecutionStatus { get; set; }
        public Exception TestError { get; set; }

        /// <summary>
        /// One instance of each binding class for the scenario.
        /// </summary>
        public Dictionary<Type, object> BindingInstances { get; } = new Dictionary<Type, object>();
    }

    public class StepInfo
    {
        public StepInfo(StepDefinitionType stepDefinitionType, string text, Table table, string multilineText)
        {
            StepDefinitionType = stepDefinitionType;
            Text = text;
            Table = table;
            MultilineText = multilineText;
        }

        public StepDefinitionType StepDefinitionType { get; }
        public string Text { get; }
        public Table Table { get; }
        public string MultilineText { get; }
        public StepInstance StepInstance { get; set; }
        public BindingMatch BindingMatch { get; set; }
    }

    public class StepContext
    {
        public StepContext(StepInfo stepInfo)
        {
            StepInfo = stepInfo;
        }

        public StepInfo StepInfo { get; }
    }
}

namespace TechTalk.SpecFlow.Bindings
{
    public enum StepDefinitionType
    {
        Given,
        When,
        Then
    }

    public enum HookType
    {
        BeforeScenario,
        AfterScenario
    }

    public interface IBinding
    {
        RuntimeBindingMethod Method { get; }
    }

    public interface IStepDefinitionBinding : IBinding
    {
        StepDefinitionType StepDefinitionType { get; }
        Regex Regex { get; }
    }

    public interface IHookBinding : IBinding
    {
        HookType HookType { get; }
    }

    public class MethodBinding : IBinding
    {
        public MethodBinding(RuntimeBindingMethod method)
        {
            Method = method;
        }

        public RuntimeBindingMethod Method { get; }
    }

    public class StepDefinitionBinding : MethodBinding, IStepDefinitionBinding
    {
        public StepDefinitionBinding(StepDefinitionType stepDefinitionType, Regex regex, RuntimeBindingMethod method) : base(method)
        {
            StepDefinitionType = stepDefinitionType;
            Regex = regex;
        }

        public StepDefinitionType StepDefinitionType { get; }
        public Regex Regex { get; }
    }

    public class HookBinding : MethodBinding, IHookBinding
    {
        public HookBinding(HookType hookType, RuntimeBindingMethod method) : base(method)
        {
            HookType = hookType;
        }

        public HookType HookType { get; }
    }

    public class BindingMatch
    {
        public BindingMatch(IStepDefinitionBinding stepBinding)
        {
            StepBinding = stepBinding;
        }

        public IStepDefinitionBinding StepBinding { get; }
    }

    public class StepInstance
    {
        public StepInstance(StepDefinitionType stepDefinitionType, string keyword, string text, string multilineTextArgument, Table tableArgument)
        {
            StepDefinitionType = stepDefinitionType;
            Keyword = keyword;
            Text = text;
            MultilineTextArgument = multilineTextArgument;
            TableArgument = tableArgument;
        }

        public StepDefinitionType StepDefinitionType { get; }
        public string Keyword { get; }
        public string Text { get; }
        public string MultilineTextArgument { get; }
        public Table TableArgument { get; }
    }

    public interface IBindingRegistry
    {
        IEnumerable<IStepDefinitionBinding> GetStepDefinitions();
        IEnumerable<IHookBinding> GetHooks(HookType hookType);
    }

    public interface IBindingInvoker
    {
        object InvokeBinding(IBinding binding, IContextManager contextManager, object[] arguments);
    }

    public class BindingInvoker : IBindingInvoker
    {
        public object InvokeBinding(IBinding binding, IContextManager contextManager, object[] arguments)
        {
            var method = binding.Method.MethodInfo;
            var instances = contextManager.ScenarioContext.BindingInstances;
            if (!instances.TryGetValue(method.DeclaringType, out var instance))
                instances[method.DeclaringType] = instance = Activator.CreateInstance(method.DeclaringType);
            try
            {
                return method.Invoke(instance, arguments);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }

    /// <summary>
    /// Empty in this stub, while SpecFlow's interface declares the conversion methods.
    /// </summary>
    public interface IStepArgumentTypeConverter { }
}

namespace TechTalk.SpecFlow.Bindings.Reflection
{
    public class RuntimeBindingMethod
    {
        public RuntimeBindingMethod(MethodInfo methodInfo)
        {
            MethodInfo = methodInfo;
        }

        public MethodInfo MethodInfo { get; }
    }
}

namespace TechTalk.SpecFlow.Bindings.Discovery
{
    /// <summary>
    /// The step definitions and hooks of one assembly, found by their attributes.
    /// </summary>
    public class BindingRegistry : IBindingRegistry
    {
        private readonly List<IBinding> bindings = new List<IBinding>();

        public BindingRegistry(Assembly assembly)
        {
            // Scans the public methods of every type in the assembly; SpecFlow only takes bindings
            // from classes marked with [Binding].
            foreach (var method in assembly.GetTypes().SelectMany(type => type.GetMethods()))
            {
                foreach (var attribute in method.GetCustomAttributes())
                {
                    if (attribute is StepDefinitionBaseAttribute stepDefinition)
                        bindings.Add(new StepDefinitionBinding(stepDefinition.Type, new Regex("^" + stepDefinition.Regex + "$"), new RuntimeBindingMethod(method)));
                    else if (attribute is HookAttribute hook)
                        bindings.Add(new HookBinding(hook.HookType, new RuntimeBindingMethod(method)));
                }
            }
        }

        public IEnumerable<IStepDefinitionBinding> GetStepDefinitions() => bindings.OfType<IStepDefinitionBinding>();

        public IEnumerable<IHookBinding> GetHooks(HookType hookType) => bindings.OfType<IHookBinding>().Where(hook => hook.HookType == hookType);
    }
}
