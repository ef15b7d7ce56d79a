/*
 * Trace listener that routes SpecFlow output to the SpecRun runner when the runner is initialized,
 * and to a plain default listener otherwise. Test output is written as business messages, preceded
 * by a phase marker chosen from the current scenario block. Tool output is written as technical
 * messages; for step completion, error and no-match messages, step binding details are logged
 * first.
 */
using System;
using BoDi;
using TechTalk.SpecFlow;
using TechTalk.SpecFlow.Infrastructure;
using TechTalk.SpecFlow.Tracing;
using TechTalk.SpecRun.Common;

namespace TechTalk.SpecRun.SpecFlowPlugin.Runtime
{
    public class SpecRunListener : ITraceListener
    {
        private readonly ITraceListener _defaultListener = new DefaultListener();
        private readonly IObjectContainer _objectContainer;
        private readonly Lazy<ISpecRunner> _specRunner;
        private readonly Lazy<IStepBindingInformationCollector> _stepBindingInformationCollector;

        public SpecRunListener(IObjectContainer objectContainer)
        {
            _objectContainer = objectContainer;
            // Resolution is deferred to first use, so building the listener does not require
            // ISpecRunner or the collector to be resolvable yet.
            _specRunner = new Lazy<ISpecRunner>(() => _objectContainer.Resolve<ISpecRunner>());
            _stepBindingInformationCollector =
                new Lazy<IStepBindingInformationCollector>(() =>
                    _objectContainer.Resolve<IStepBindingInformationCollector>());
        }

        /// <summary>
        /// Read on every write, so output falls back to the default listener whenever the runner
        /// reports it is not initialized.
        /// </summary>
        private bool IsUsedFromSpecRun => SpecRunner.IsInitialized;

        private ISpecRunner SpecRunner => _specRunner.Value;
        private IStepBindingInformationCollector StepBindingInformationCollector => _stepBindingInformationCollector.Value;

        public void WriteTestOutput(string message)
        {
            if (!IsUsedFromSpecRun)
            {
                _defaultListener.WriteTestOutput(message);
                return;
            }

            var scenarioBlock = _objectContainer.Resolve<IContextManager>().ScenarioContext.CurrentScenarioBlock;

            // Given, When and Then mark the arrange, act and assert phases; any other block adds
            // no phase marker before the message.
            switch (scenarioBlock)
            {
                case ScenarioBlock.Given:
                    SpecRunner.StartArrangeStep();
                    break;
                case ScenarioBlock.When:
                    SpecRunner.StartActStep();
                    break;
                case ScenarioBlock.Then:
                    SpecRunner.StartAssertStep();
                    break;
            }

            SpecRunner.WriteBusinessMessage(message);
        }

        public void WriteToolOutput(string message)
        {
            if (!IsUsedFromSpecRun)
            {
                _defaultListener.WriteToolOutput(message);
                return;
            }

            // These are case-sensitive checks: a message like 'done: ...' or one containing 'No
            // matching step definition found' triggers collection, while other tool messages are
            // only written.
            if (message.StartsWith("done:") || message.StartsWith("error:") || message.Contains("No matching step definition found"))
            {
                var context = _objectContainer.Resolve<IContextManager>();
                var stepBindingInformation = StepBindingInformationCollector.Collect(context);
                // Logged only when Collect returns a result; the technical message is written
                // either way.
                if (stepBindingInformation != null)
                {
                    SpecRunner.LogStepBinding(stepBindingInformation);
                }
            }

            SpecRunner.WriteTechMessage(message);
        }
    }
}
