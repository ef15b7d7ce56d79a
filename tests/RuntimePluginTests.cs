/*
 * Tests that the SpecRun runtime plugin, hosted through SpecFlowHost, registers its services in
 * the test-thread container and sends scenario results, step traces and binding details to a
 * ConsoleSpecRunner. Each test either publishes a runner (or null) and then builds a container to
 * inspect, or runs Calculator.feature end to end and checks the captured console text. Console
 * output is captured by swapping Console.Out, and carriage returns are stripped so the expected
 * strings only need "\n".
 */
using System;
using System.Globalization;
using System.IO;
using Example;
using TechTalk.SpecFlow;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.Infrastructure;
using TechTalk.SpecFlow.Plugins;
using TechTalk.SpecFlow.Tracing;
using TechTalk.SpecFlow.UnitTestProvider;
using TechTalk.SpecRun.Common;
using TechTalk.SpecRun.SpecFlowPlugin.Runtime;
using Xunit;

// The runner is published in the AppDomain and the output goes to the console: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class RuntimePluginTests
    {
        /// <summary>
        /// Sends Console.Out to a StringWriter while the action runs. The previous writer is
        /// restored in finally, so an action that throws still leaves the console as it was.
        /// Removing "\r" lets the assertions match on any platform's line endings.
        /// </summary>
        private static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString().Replace("\r", "");
        }

        /// <summary>
        /// Runs Calculator.feature from the test output directory with the given runner, publishing
        /// it by default. A null provider leaves SpecFlowHost to pick its default, which the
        /// registration test below shows to be "SpecRun".
        /// </summary>
        private static string Run(ConsoleSpecRunner runner, bool publishRunner = true, string provider = null) =>
            Capture(() => new SpecFlowHost(provider).Run(Path.Combine(AppContext.BaseDirectory, "Calculator.feature"), runner, publishRunner));

        private static BoDi.IObjectContainer CreateTestThreadContainer(ISpecRunner publishedRunner, string provider = null)
        {
            // The runner is published before the container is built. Publishing null is how the
            // second half of the thread-container test gets a container without a runner.
            SpecFlowHost.PublishRunner(publishedRunner, false);
            return new SpecFlowHost(provider).CreateTestThreadContainer(new RuntimePluginEvents());
        }

        [Fact]
        public void RegistrationPinsSpecRunAndTurnsTimingsOff()
        {
            var container = CreateTestThreadContainer(null);

            // Although no provider is passed, the configuration reports "SpecRun", and both the
            // plain and the combined provider names resolve to SpecRunRuntimeProvider.
            Assert.Equal("SpecRun", container.Resolve<UnitTestProviderConfiguration>().UnitTestProvider);
            Assert.IsType<SpecRunRuntimeProvider>(container.Resolve<IUnitTestRuntimeProvider>("SpecRun"));
            Assert.IsType<SpecRunRuntimeProvider>(container.Resolve<IUnitTestRuntimeProvider>("SpecRun+NUnit"));
            Assert.False(container.Resolve<SpecFlowConfiguration>().TraceTimings);
        }

        [Fact]
        public void PendingInconclusiveAndIgnoredGoToTheRunner()
        {
            var output = Run(new ConsoleSpecRunner());

            // Scenario outcomes are printed as "name: status" lines, one for each of the three
            // non-passing statuses.
            Assert.Contains("Subtract two numbers: inconclusive", output);
            Assert.Contains("Divide two numbers: pending", output);
            Assert.Contains("Multiply two numbers: ignored", output);
        }

        [Fact]
        public void TestThreadGetsTheRunnerOnlyWhenOneIsPublished()
        {
            var runner = new ConsoleSpecRunner();
            var container = CreateTestThreadContainer(runner);

            Assert.IsType<SpecRunListener>(container.Resolve<ITraceListener>());
            Assert.IsType<StepBindingInformationCollector>(container.Resolve<IStepBindingInformationCollector>());
            Assert.Same(runner, container.Resolve<ISpecRunner>());
            Assert.Equal(typeof(SpecFlowHost).Assembly.Location, container.Resolve<ITestAssemblyFullPathProvider>().TestAssemblyFullPath);
            Assert.IsType<RunnerTestExecutionEngine>(container.Resolve<ITestExecutionEngine>());

            // With a null runner the listener falls back to DefaultListener, while the execution
            // engine is still RunnerTestExecutionEngine.
            container = CreateTestThreadContainer(null);
            Assert.IsType<DefaultListener>(container.Resolve<ITraceListener>());
            Assert.IsType<RunnerTestExecutionEngine>(container.Resolve<ITestExecutionEngine>());
        }

        [Fact]
        public void ListenerSendsStepsAndToolOutputToTheRunner()
        {
            var output = Run(new ConsoleSpecRunner());

            // Steps are grouped under [arrange], [act] and [assert] headings. Each step writes a
            // business, a binding and a tech line, and the binding line gives the step text,
            // method, regex, culture and attribute count.
            Assert.Contains("  [arrange]\n  business: Given the first number is 50\n" +
                            "  binding: 'the first number is 50' -> GivenTheNumberIs /^the first number is (.*)$/ en, 2 attribute(s)\n" +
                            "  tech: done: CalculatorSteps.GivenTheNumberIs(50)\n", output);
            Assert.Contains("  [act]\n  business: When the numbers are added\n", output);
            Assert.Contains("  [assert]\n  business: Then the result should be 120\n", output);
            // A step with no binding shows an empty method and regex ("->  //"), 0 attributes, and
            // the "No matching step definition found" message.
            Assert.Contains("  binding: 'the second number is subtracted' ->  // en, 0 attribute(s)\n  tech: No matching step definition found", output);
            Assert.Contains("  binding: 'the result should be 2' -> ThenTheResultShouldBe /^the result should be (.*)$/ en, 1 attribute(s)\n  tech: error: Expected 2", output);
        }

        /// <summary>
        /// Neither case has a usable runner: (false, true) never publishes one, and (true, false)
        /// publishes one whose IsInitialized is false. Either way the DefaultListener's "-&gt;
        /// done:" format appears and no "business:" line is written.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void OutputGoesToTheDefaultListenerWithoutAnInitializedRunner(bool publishRunner, bool isInitialized)
        {
            var output = Run(new ConsoleSpecRunner { IsInitialized = isInitialized }, publishRunner);

            Assert.Contains("Given the first number is 50\n-> done: CalculatorSteps.GivenTheNumberIs(50)", output);
            Assert.DoesNotContain("business:", output);
        }

        [Fact]
        public void BindingInformationDescribesTheStepAndItsBinding()
        {
            var container = CreateTestThreadContainer(new ConsoleSpecRunner());
            var engine = container.Resolve<ITestExecutionEngine>();
            // The collector is resolved again on each call, and each call reports the step the
            // engine ran most recently.
            var collect = (Func<TraceEventStepBindingInformation>)(() => container.Resolve<IStepBindingInformationCollector>().Collect(container.Resolve<IContextManager>()));
            Capture(() =>
            {
                // A feature and a scenario are started before Step is called. The feature's "en"
                // culture is the Culture reported for the first step.
                engine.OnFeatureStart(new FeatureInfo(new CultureInfo("en"), "Calculator"));
                engine.OnScenarioInitialize(new ScenarioInfo("Add"));
                engine.Step(StepDefinitionKeyword.Given, "Given ", "the numbers", null, new Table(new[] { "number" }, new[] { new[] { "1" } }));
            });

            var information = collect();
            Assert.Equal(("the numbers", "GivenTheNumbers", "^the numbers$", "en"), (information.StepText, information.MethodName, information.Regex, information.Culture));
            // The table is rendered as pipe-delimited rows, here "| number |" followed by "| 1 |".
            Assert.Equal(("Given ", "| number |\n| 1 |\n"), (information.StepInstance.Keyword, information.StepInstance.Table.Replace("\r", "")));

            Capture(() => engine.Step(StepDefinitionKeyword.And, "And ", "the second number is 2", null, null));
            // The And step binds to a method with two attributes, listed in order. Each has its
            // own regex and culture, so "en-US" can differ from the feature's "en".
            Assert.Collection(collect().Attributes,
                attribute => Assert.Equal(("the first number is (.*)", "en"), (attribute.Regex, attribute.Culture)),
                attribute => Assert.Equal(("the second number is (.*)", "en-US"), (attribute.Regex, attribute.Culture)));

            Capture(() => engine.Step(StepDefinitionKeyword.When, "When ", "the numbers are multiplied", null, null));
            information = collect();
            // An unmatched step still reports its text, but its method and regex are null and its
            // attribute list is empty rather than null.
            Assert.Equal(("the numbers are multiplied", null, null, 0), (information.StepText, information.MethodName, information.Regex, information.Attributes.Count));
        }

        [Fact]
        public void DryRunExecutesNoStepHookOrLifecycleEvent()
        {
            // In a dry run no hook or business lines are written, yet all 10 scenarios are counted
            // as passed.
            var output = Run(new ConsoleSpecRunner { DryRun = true });

            Assert.DoesNotContain("hook:", output);
            Assert.DoesNotContain("business:", output);
            Assert.Contains("Scenarios: 10 passed\n", output);
        }

        [Fact]
        public void CombinedProviderRunsThroughTheRunnersRuntimeProvider()
        {
            // The combined "SpecRun+NUnit" name is kept as-is in the configuration, and the
            // unnamed runtime provider resolves to SpecRunRuntimeProvider. Running the feature
            // with it therefore gives the same outcomes and tech lines as the plain provider.
            var container = CreateTestThreadContainer(null, "SpecRun+NUnit");
            Assert.Equal("SpecRun+NUnit", container.Resolve<UnitTestProviderConfiguration>().UnitTestProvider);
            Assert.IsType<SpecRunRuntimeProvider>(container.Resolve<IUnitTestRuntimeProvider>());

            var output = Run(new ConsoleSpecRunner(), provider: "SpecRun+NUnit");

            Assert.Contains("Subtract two numbers: inconclusive", output);
            Assert.Contains("Divide two numbers: pending", output);
            Assert.Contains("tech: done: CalculatorSteps.GivenTheNumberIs(50)\n", output);
        }
    }
}
