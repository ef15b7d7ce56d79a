// Stand-in for the host framework's scenario execution: TestExecutionEngine runs steps against the bindings,
// traces them to the ITraceListener and hands pending, undefined and ignored scenarios to the runtime provider.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using BoDi;
using TechTalk.SpecFlow.Bindings;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.CucumberMessages;
using TechTalk.SpecFlow.ErrorHandling;
using TechTalk.SpecFlow.Tracing;
using TechTalk.SpecFlow.UnitTestProvider;

namespace TechTalk.SpecFlow.Tracing
{
    public interface ITraceListener
    {
        void WriteTestOutput(string message);
        void WriteToolOutput(string message);
    }

    public class DefaultListener : ITraceListener
    {
        public void WriteTestOutput(string message) => Console.WriteLine(message);

        public void WriteToolOutput(string message) => Console.WriteLine("-> " + message);
    }

    public interface ITestTracer
    {
        void TraceStep(string stepText);
        void TraceToolOutput(string message);
    }

    public class TestTracer : ITestTracer
    {
        private readonly ITraceListener traceListener;

        public TestTracer(ITraceListener traceListener)
        {
            this.traceListener = traceListener;
        }

        public void TraceStep(string stepText) => traceListener.WriteTestOutput(stepText);

        public void TraceToolOutput(string message) => traceListener.WriteToolOutput(message);
    }

    public interface IStepFormatter { }
}

namespace TechTalk.SpecFlow.ErrorHandling
{
    public interface IErrorProvider { }

    public interface ITestPendingMessageFactory { }

    public interface ITestUndefinedMessageFactory { }
}

namespace TechTalk.SpecFlow.CucumberMessages
{
    public interface ICucumberMessageSender { }

    public interface ITestResultFactory { }

    public interface ITestRunResultCollector { }
}

namespace TechTalk.SpecFlow.Infrastructure
{
    public interface IContextManager
    {
        FeatureContext FeatureContext { get; set; }
        ScenarioContext ScenarioContext { get; set; }
        StepContext StepContext { get; set; }
    }

    public class ContextManager : IContextManager
    {
        public FeatureContext FeatureContext { get; set; }
        public ScenarioContext ScenarioContext { get; set; }
        public StepContext StepContext { get; set; }
    }

    public interface IStepDefinitionMatchService { }

    public interface IStepErrorHandler { }

    public interface IObsoleteStepHandler { }

    public interface ITestObjectResolver { }

    /// <summary>
    /// The services of the engine's constructor that this stand-in's engine does not use, in one
    /// do-nothing class, so that a container can build the engine.
    /// </summary>
    public class UnusedEngineServices : IStepFormatter, IErrorProvider, IStepArgumentTypeConverter, IStepDefinitionMatchService, IObsoleteStepHandler,
        ICucumberMessageSender, ITestResultFactory, ITestPendingMessageFactory, ITestUndefinedMessageFactory, ITestRunResultCollector, ITestObjectResolver
    {
    }

    public interface ITestExecutionEngine
    {
        void OnTestRunStart();
        void OnTestRunEnd();
        void OnFeatureStart(FeatureInfo featureInfo);
        void OnFeatureEnd();
        void OnScenarioInitialize(ScenarioInfo scenarioInfo);
        void OnScenarioStart();
        void OnAfterLastStep();
        void OnScenarioEnd();
        void OnScenarioSkipped();
        void Step(StepDefinitionKeyword stepDefinitionKeyword, string keyword, string text, string multilineTextArg, Table tableArg);
    }

    public class TestExecutionEngine : ITestExecutionEngine
    {
        private readonly ITestTracer testTracer;
        private readonly SpecFlowConfiguration specFlowConfiguration;
        private readonly IBindingRegistry bindingRegistry;
        private readonly IUnitTestRuntimeProvider unitTestRuntimeProvider;
        private readonly IContextManager contextManager;
        private readonly IBindingInvoker bindingInvoker;

        /// <summary>
        /// Keeps six of its arguments and ignores the rest. SpecFlow's engine works through the
        /// ignored ones, such as the step argument converter and the match service.
        /// </summary>
        public TestExecutionEngine(
            IStepFormatter stepFormatter,
            ITestTracer testTracer,
            IErrorProvider errorProvider,
            IStepArgumentTypeConverter stepArgumentTypeConverter,
            SpecFlowConfiguration specFlowConfiguration,
            IBindingRegistry bindingRegistry,
            IUnitTestRuntimeProvider unitTestRuntimeProvider,
            IContextManager contextManager,
            IStepDefinitionMatchService stepDefinitionMatchService,
            IDictionary<string, IStepErrorHandler> stepErrorHandlers,
            IBindingInvoker bindingInvoker,
            IObsoleteStepHandler obsoleteStepHandler,
            ICucumberMessageSender cucumberMessageSender,
            ITestResultFactory testResultFactory,
            ITestPendingMessageFactory testPendingMessageFactory,
            ITestUndefinedMessageFactory testUndefinedMessageFactory,
            ITestRunResultCollector testRunResultCollector,
            ITestObjectResolver testObjectResolver = null,
            IObjectContainer testThreadContainer = null)
        {
            this.testTracer = testTracer;
            this.specFlowConfiguration = specFlowConfiguration;
            this.bindingRegistry = bindingRegistry;
            this.unitTestRuntimeProvider = unitTestRuntimeProvider;
            this.contextManager = contextManager;
            this.bindingInvoker = bindingInvoker;
        }

        /// <summary>
        /// Empty in this stub. SpecFlow's engine fires the BeforeTestRun hooks here, and the
        /// AfterTestRun hooks in OnTestRunEnd.
        /// </summary>
        public virtual void OnTestRunStart() { }

        public virtual void OnTestRunEnd() { }

        /// <summary>
        /// Only sets the feature context here. SpecFlow's engine also fires the BeforeFeature
        /// hooks, and the AfterFeature hooks in OnFeatureEnd.
        /// </summary>
        public virtual void OnFeatureStart(FeatureInfo featureInfo)
        {
            contextManager.FeatureContext = new FeatureContext(featureInfo);
        }

        public virtual void OnFeatureEnd() { }

        public virtual void OnScenarioInitialize(ScenarioInfo scenarioInfo)
        {
            contextManager.ScenarioContext = new ScenarioContext(scenarioInfo);
        }

        public virtual void OnScenarioStart()
        {
            FireScenarioEvents(HookType.BeforeScenario);
        }

        public virtual void OnAfterLastStep()
        {
            var scenarioContext = contextManager.ScenarioContext;
            switch (scenarioContext.ScenarioExecutionStatus)
            {
                case ScenarioExecutionStatus.UndefinedStep:
                    unitTestRuntimeProvider.TestInconclusive("No matching step definition found for one or more steps.");
                    break;
                case ScenarioExecutionStatus.StepDefinitionPending:
                    unitTestRuntimeProvider.TestPending("One or more step definitions are not implemented yet.");
                    break;
                case ScenarioExecutionStatus.TestError:
                    ExceptionDispatchInfo.Capture(scenarioContext.TestError).Throw();
                    break;
            }
        }

        public virtual void OnScenarioSkipped()
        {
            unitTestRuntimeProvider.TestIgnore("Ignored scenario");
        }

        public virtual void OnScenarioEnd()
        {
            FireScenarioEvents(HookType.AfterScenario);
        }

        /// <summary>
        /// This and the next three methods are empty in this stub. SpecFlow's engine fires the
        /// BeforeScenarioBlock, AfterScenarioBlock, BeforeStep and AfterStep hooks in them.
        /// </summary>
        protected virtual void OnBlockStart(ScenarioBlock block) { }

        protected virtual void OnBlockEnd(ScenarioBlock block) { }

        protected virtual void OnStepStart() { }

        protected virtual void OnStepEnd() { }

        protected virtual void FireScenarioEvents(HookType bindingEvent)
        {
            // Runs every hook of the type in registry order. SpecFlow's engine leaves out hooks
            // whose scope does not match and sorts the rest by their order.
            foreach (var hookBinding in bindingRegistry.GetHooks(bindingEvent))
                InvokeHook(bindingInvoker, hookBinding, bindingEvent);
        }

        public virtual void InvokeHook(IBindingInvoker invoker, IHookBinding hookBinding, HookType hookType)
        {
            invoker.InvokeBinding(hookBinding, contextManager, new object[0]);
        }

        /// <summary>
        /// Given, When and Then start their block, And and But stay in the current one; after an
        /// earlier failure the step is traced and skipped.
        /// </summary>
        public virtual void Step(StepDefinitionKeyword stepDefinitionKeyword, string keyword, string text, string multilineTextArg, Table tableArg)
        {
            var scenarioContext = contextManager.ScenarioContext;
            var block = stepDefinitionKeyword == StepDefinitionKeyword.And || stepDefinitionKeyword == StepDefinitionKeyword.But
                ? scenarioContext.CurrentScenarioBlock
                : (ScenarioBlock)stepDefinitionKeyword;
            if (block != scenarioContext.CurrentScenarioBlock)
            {
                if (scenarioContext.CurrentScenarioBlock != ScenarioBlock.None)
                    OnBlockEnd(scenarioContext.CurrentScenarioBlock);
                scenarioContext.CurrentScenarioBlock = block;
                OnBlockStart(block);
            }

            OnStepStart();
            var stepDefinitionType = (StepDefinitionType)block;
            var stepInfo = new StepInfo(stepDefinitionType, text, tableArg, multilineTextArg)
            {
                StepInstance = new StepInstance(stepDefinitionType, keyword, text, multilineTextArg, tableArg)
            };
            contextManager.StepContext = new StepContext(stepInfo);
            testTracer.TraceStep(keyword + text);
            if (scenarioContext.ScenarioExecutionStatus == ScenarioExecutionStatus.OK)
                ExecuteStep(stepInfo);
            OnStepEnd();
        }

        private void ExecuteStep(StepInfo stepInfo)
        {
            var scenarioContext = contextManager.ScenarioContext;
            // Takes the first binding of the step's type whose regex matches, so when several
            // match, the first one listed wins. SpecFlow's match service reports such steps as
            // ambiguous.
            var stepBinding = bindingRegistry.GetStepDefinitions().FirstOrDefault(binding => binding.StepDefinitionType == stepInfo.StepDefinitionType && binding.Regex.IsMatch(stepInfo.Text));
            if (stepBinding == null)
            {
                scenarioContext.ScenarioExecutionStatus = ScenarioExecutionStatus.UndefinedStep;
                testTracer.TraceToolOutput("No matching step definition found for the step: " + stepInfo.Text);
                return;
            }

            var method = stepBinding.Method.MethodInfo;
            var culture = contextManager.FeatureContext.BindingCulture;
            // Converts the arguments with Convert.ChangeType in the binding culture. SpecFlow
            // converts them through its step argument type converter, which also applies step
            // argument transformations.
            var arguments = stepBinding.Regex.Match(stepInfo.Text).Groups.Cast<Group>().Skip(1).Select(group => (object)group.Value)
                .Concat(new object[] { stepInfo.MultilineText, stepInfo.Table }.Where(argument => argument != null))
                .Zip(method.GetParameters(), (argument, parameter) => argument is string value ? Convert.ChangeType(value, parameter.ParameterType, culture) : argument)
                .ToArray();
            var call = $"{method.DeclaringType.Name}.{method.Name}({string.Join(", ", arguments)})";
            stepInfo.BindingMatch = new BindingMatch(stepBinding);
            try
            {
                var duration = ExecuteStepMatch(stepInfo.BindingMatch, arguments);
                testTracer.TraceToolOutput("done: " + call + (specFlowConfiguration.TraceTimings ? $" ({duration.TotalSeconds:0.0}s)" : ""));
            }
            catch (PendingStepException)
            {
                scenarioContext.ScenarioExecutionStatus = ScenarioExecutionStatus.StepDefinitionPending;
                testTracer.TraceToolOutput("pending: " + call);
            }
            catch (Exception ex)
            {
                scenarioContext.ScenarioExecutionStatus = ScenarioExecutionStatus.TestError;
                scenarioContext.TestError = ex;
                testTracer.TraceToolOutput("error: " + ex.Message);
            }
        }

        protected virtual TimeSpan ExecuteStepMatch(BindingMatch match, object[] arguments)
        {
            var stopwatch = Stopwatch.StartNew();
            bindingInvoker.InvokeBinding(match.StepBinding, contextManager, arguments);
            return stopwatch.Elapsed;
        }
    }
}
