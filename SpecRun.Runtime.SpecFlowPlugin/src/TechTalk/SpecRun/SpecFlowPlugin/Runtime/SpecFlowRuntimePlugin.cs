/*
 * Plugs SpecRun into SpecFlow's runtime. Initialize fixes the unit test provider name and
 * subscribes to the container events; the handlers then fill the global and per-thread containers.
 * Globally, a SpecRun runtime provider is registered under the plain name and under each combined
 * name. Per test thread, the SpecRun-specific listener, collector, runner and path provider are
 * added only when a runner is available, while the dry-run-aware execution engine is always
 * registered.
 */
using System;
using System.Collections.Generic;
using BoDi;
using TechTalk.SpecFlow.Bindings.Discovery;
using TechTalk.SpecFlow.Infrastructure;
using TechTalk.SpecFlow.Plugins;
using TechTalk.SpecFlow.Tracing;
using TechTalk.SpecFlow.UnitTestProvider;
using TechTalk.SpecRun.Common;
using TechTalk.SpecRun.SpecFlowPlugin.Runtime;

namespace TechTalk.SpecRun.SpecFlowPlugin.Runtime
{
    public class SpecFlowRuntimePlugin : IRuntimePlugin
    {
        /// <summary>
        /// Plain provider name; combined providers use this name, then '+', then another provider's
        /// name, as in 'SpecRun+X'.
        /// </summary>
        public const string SpecRunUnitTestProviderName = "SpecRun";
        private UnitTestProviderConfiguration _unitTestProviderConfiguration;

        public void Initialize(RuntimePluginEvents runtimePluginEvents, RuntimePluginParameters runtimePluginParameters, UnitTestProviderConfiguration unitTestProviderConfiguration)
        {
            // Any name that does not start with 'SpecRun+' (case-sensitive) is replaced with
            // 'SpecRun'. This includes null and plain 'SpecRun'. For example, 'SpecRun+X' is kept
            // and 'NUnit' becomes 'SpecRun'.
            if (unitTestProviderConfiguration.UnitTestProvider?.StartsWith(SpecRunUnitTestProviderName + "+") != true)
            {
                unitTestProviderConfiguration.UseUnitTestProvider(SpecRunUnitTestProviderName);
            }
            // Kept for CustomizeGlobalDependencies, which runs later from the subscribed event.
            _unitTestProviderConfiguration = unitTestProviderConfiguration;

            runtimePluginEvents.RegisterGlobalDependencies += RegisterGlobalDependencies;
            runtimePluginEvents.CustomizeGlobalDependencies += CustomizeGlobalDependencies;
            runtimePluginEvents.CustomizeTestThreadDependencies += CustomizeTestThreadDependencies;
            runtimePluginEvents.CustomizeScenarioDependencies += CustomizeScenarioDependencies;
        }

        private void RegisterGlobalDependencies(object sender, RegisterGlobalDependenciesEventArgs eventArgs)
        {
            var container = eventArgs.ObjectContainer;
            container.RegisterTypeAs<SpecRunRuntimeProvider, IUnitTestRuntimeProvider>(SpecRunUnitTestProviderName);

            // Each additional provider gets its own named registration, so a configured
            // 'SpecRun+X' name resolves to the same SpecRunRuntimeProvider.
            foreach (string unitTestProvider in SupportedAdditionalUnitTestProviders.List)
            {
                container.RegisterTypeAs<SpecRunRuntimeProvider, IUnitTestRuntimeProvider>(SpecRunUnitTestProviderName + "+" + unitTestProvider);
            }
        }

        private void CustomizeGlobalDependencies(object sender, CustomizeGlobalDependenciesEventArgs args)
        {
            // This prefix check is case-insensitive, unlike the one in Initialize; a match turns
            // off SpecFlow's timing tracing.
            if (_unitTestProviderConfiguration.UnitTestProvider.StartsWith(SpecRunUnitTestProviderName,
                    StringComparison.InvariantCultureIgnoreCase))
            {
                args.SpecFlowConfiguration.TraceTimings = false;
            }
        }

        private void CustomizeTestThreadDependencies(object sender, CustomizeTestThreadDependenciesEventArgs eventArgs)
        {
            // A fresh connector is created for each test thread; a null SpecRunner means no runner
            // is available, so the four SpecRun-specific registrations are skipped.
            var connector = new SpecFlowRunnerConnector();
            var specRunner = connector.SpecRunner;
            if (specRunner != null)
            {
                eventArgs.ObjectContainer.RegisterTypeAs<SpecRunListener, ITraceListener>();
                eventArgs.ObjectContainer.RegisterTypeAs<StepBindingInformationCollector, IStepBindingInformationCollector>();
                eventArgs.ObjectContainer.RegisterInstanceAs(specRunner, typeof(ISpecRunner));
                eventArgs.ObjectContainer.RegisterInstanceAs<ITestAssemblyFullPathProvider>(new TestAssemblyFullPathProvider(connector.TestSourcePath));
            }
            // Registered outside the check so the dry-run-aware engine is used whether or not a
            // runner is present.
            eventArgs.ObjectContainer.RegisterTypeAs<RunnerTestExecutionEngine, ITestExecutionEngine>();
        }

        private void CustomizeScenarioDependencies(object sender, CustomizeScenarioDependenciesEventArgs eventArgs)
        {
        }
    }
}
