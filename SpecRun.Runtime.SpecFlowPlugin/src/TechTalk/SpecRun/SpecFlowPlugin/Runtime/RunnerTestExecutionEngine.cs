/*
 * Extends the SpecFlow test execution engine so that a dry run skips all real work. Each
 * lifecycle, hook, block, step and step-match override reads IsDryRun from a connector the engine
 * owns. It forwards to the base implementation only when that flag is false; otherwise the call
 * does nothing. The flag is checked on every call rather than once, so the engine follows whatever
 * the connector reports at that moment. The plugin registers this type as each test thread's
 * ITestExecutionEngine.
 */
using System;
using System.Collections.Generic;
using BoDi;
using TechTalk.SpecFlow;
using TechTalk.SpecFlow.Bindings;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.CucumberMessages;
using TechTalk.SpecFlow.ErrorHandling;
using TechTalk.SpecFlow.Infrastructure;
using TechTalk.SpecFlow.Tracing;
using TechTalk.SpecFlow.UnitTestProvider;
using TechTalk.SpecRun.SpecFlowPlugin.Runtime;

namespace TechTalk.SpecRun.SpecFlowPlugin.Runtime
{
    internal class RunnerTestExecutionEngine : TestExecutionEngine
    {
        /// <summary>
        /// Created in the constructor, one per engine instance; its IsDryRun flag is the switch
        /// every override below consults.
        /// </summary>
        private readonly SpecFlowRunnerConnector _connector;

        /// <summary>
        /// Takes exactly the base engine's dependencies and passes them through unchanged; the last
        /// two are optional and stay null unless supplied.
        /// </summary>
        public RunnerTestExecutionEngine(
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
            IObjectContainer testThreadContainer = null) : base(
            stepFormatter,
            testTracer,
            errorProvider,
            stepArgumentTypeConverter,
            specFlowConfiguration,
            bindingRegistry,
            unitTestRuntimeProvider,
            contextManager,
            stepDefinitionMatchService,
            stepErrorHandlers,
            bindingInvoker,
            obsoleteStepHandler,
            cucumberMessageSender,
            testResultFactory,
            testPendingMessageFactory,
            testUndefinedMessageFactory,
            testRunResultCollector,
            testObjectResolver,
            testThreadContainer)
        {
            _connector = new SpecFlowRunnerConnector();
        }

        /// <summary>
        /// In a dry run this reports a zero duration instead of invoking the bound step method, so
        /// no step definition code is executed here.
        /// </summary>
        protected override TimeSpan ExecuteStepMatch(BindingMatch match, object[] arguments)
        {
            return _connector.IsDryRun ? TimeSpan.Zero : base.ExecuteStepMatch(match, arguments);
        }

        /// <summary>
        /// Skipping run start and run end in a dry run means none of the base engine's run-level
        /// handling is performed.
        /// </summary>
        public override void OnTestRunStart()
        {
            if (!_connector.IsDryRun)
                base.OnTestRunStart();
        }

        public override void OnTestRunEnd()
        {
            if (!_connector.IsDryRun)
                base.OnTestRunEnd();
        }

        /// <summary>
        /// Block and step notifications are suppressed together in a dry run, so the base engine
        /// sees no block or step transitions.
        /// </summary>
        protected override void OnBlockStart(ScenarioBlock block)
        {
            if (!_connector.IsDryRun)
                base.OnBlockStart(block);
        }

        protected override void OnBlockEnd(ScenarioBlock block)
        {
            if (!_connector.IsDryRun)
                base.OnBlockEnd(block);
        }

        protected override void OnStepStart()
        {
            if (!_connector.IsDryRun)
                base.OnStepStart();
        }

        protected override void OnStepEnd()
        {
            if (!_connector.IsDryRun)
                base.OnStepEnd();
        }

        public override void OnAfterLastStep()
        {
            if (!_connector.IsDryRun)
                base.OnAfterLastStep();
        }

        /// <summary>
        /// Feature and scenario lifecycle calls are guarded the same way, so in a dry run none of
        /// the base engine's feature or scenario handling runs.
        /// </summary>
        public override void OnFeatureStart(FeatureInfo featureInfo)
        {
            if (!_connector.IsDryRun)
                base.OnFeatureStart(featureInfo);
        }

        public override void OnFeatureEnd()
        {
            if (!_connector.IsDryRun)
                base.OnFeatureEnd();
        }

        public override void OnScenarioSkipped()
        {
            if (!_connector.IsDryRun)
                base.OnScenarioSkipped();
        }

        public override void OnScenarioInitialize(ScenarioInfo scenarioInfo)
        {
            if (!_connector.IsDryRun)
                base.OnScenarioInitialize(scenarioInfo);
        }

        public override void OnScenarioStart()
        {
            if (!_connector.IsDryRun)
                base.OnScenarioStart();
        }

        public override void OnScenarioEnd()
        {
            if (!_connector.IsDryRun)
                base.OnScenarioEnd();
        }

        /// <summary>
        /// Guarding both FireScenarioEvents and InvokeHook keeps hooks from running in a dry run,
        /// even when a hook is reached other than through scenario events.
        /// </summary>
        protected override void FireScenarioEvents(HookType bindingEvent)
        {
            if (!_connector.IsDryRun)
                base.FireScenarioEvents(bindingEvent);
        }

        public override void InvokeHook(IBindingInvoker invoker, IHookBinding hookBinding, HookType hookType)
        {
            if (!_connector.IsDryRun)
                base.InvokeHook(invoker, hookBinding, hookType);
        }

        /// <summary>
        /// Because Step never reaches the base in a dry run, step text is not matched or executed,
        /// and the ExecuteStepMatch guard is not reached from here in that mode.
        /// </summary>
        public override void Step(
            StepDefinitionKeyword stepDefinitionKeyword,
            string keyword,
            string text,
            string multilineTextArg,
            Table tableArg)
        {
            if (!_connector.IsDryRun)
                base.Step(stepDefinitionKeyword, keyword, text, multilineTextArg, tableArg);
        }
    }
}
