/*
 * Hosts both halves of the example in one process: Generate turns a feature file into a CodeDOM
 * test class, and Run executes that file's scenarios against the step bindings of this assembly.
 * Each half builds its own BoDi container, applies the configured unit test provider and
 * initializes the matching SpecRun plug-in with an events object. It then raises those events, so
 * the plug-in's handlers can register and override services before anything is resolved. Run first
 * publishes the runner in the AppDomain data that SpecFlowRunnerConnector reads, then walks
 * features, scenarios and steps through ITestExecutionEngine.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BoDi;
using Gherkin;
using Gherkin.Ast;
using Microsoft.CSharp;
using TechTalk.SpecFlow;
using TechTalk.SpecFlow.Bindings;
using TechTalk.SpecFlow.Bindings.Discovery;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.Generator.CodeDom;
using TechTalk.SpecFlow.Generator.Generation;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Generator.Plugins;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Generator.UnitTestProvider;
using TechTalk.SpecFlow.Infrastructure;
using TechTalk.SpecFlow.Parser;
using TechTalk.SpecFlow.Plugins;
using TechTalk.SpecFlow.Tracing;
using TechTalk.SpecFlow.UnitTestProvider;
using TechTalk.SpecRun.Common;
using TechTalk.SpecRun.SpecFlowPlugin.Generator;
using TechTalk.SpecRun.SpecFlowPlugin.Runtime;

namespace Example
{
    /// <summary>
    /// The hosts' part: the generator host turns a feature file into a test class through
    /// SpecFlowGeneratorPlugin, and the runtime host runs its scenarios through SpecFlowRuntimePlugin
    /// with a ConsoleSpecRunner published as the runner.
    /// </summary>
    public class SpecFlowHost
    {
        private readonly string unitTestProvider;

        /// <param name="unitTestProvider">The project's configured provider; null keeps the one the plug-ins pin.</param>
        public SpecFlowHost(string unitTestProvider = null)
        {
            this.unitTestProvider = unitTestProvider;
        }

        public static SpecFlowDocument Parse(string featureFilePath)
        {
            var document = new Parser().Parse(featureFilePath);
            return new SpecFlowDocument(new SpecFlowFeature(document.Feature), document.Comments.ToArray(), featureFilePath);
        }

        public static string ToCSharp(CodeNamespace codeNamespace)
        {
            var writer = new StringWriter();
            new CSharpCodeProvider().GenerateCodeFromNamespace(codeNamespace, writer, new CodeGeneratorOptions());
            return writer.ToString();
        }

        private void ApplyConfiguredProvider(UnitTestProviderConfiguration unitTestProviderConfiguration)
        {
            // Runs before the plug-in's Initialize in both containers, so the plug-in starts from
            // the configured name; with null the configuration keeps the value it already has.
            if (unitTestProvider != null)
                unitTestProviderConfiguration.UseUnitTestProvider(unitTestProvider);
        }

        public IObjectContainer CreateGeneratorContainer(string projectFolder)
        {
            var container = new ObjectContainer();
            container.RegisterInstanceAs(new ProjectSettings { ProjectFolder = projectFolder });
            container.RegisterTypeAs<DecoratorRegistry, IDecoratorRegistry>();
            // Registered under the name NUnit, so a configuration naming NUnit resolves this
            // generator by name in Generate's fallback.
            container.RegisterTypeAs<NUnitGenerator, IUnitTestGeneratorProvider>("NUnit");
            // BoDi builds this concrete type on first resolve and keeps it in the container, so
            // Initialize gets the same instance that Generate resolves again later to pick the
            // provider.
            var unitTestProviderConfiguration = container.Resolve<UnitTestProviderConfiguration>();
            var generatorPluginEvents = new GeneratorPluginEvents();
            ApplyConfiguredProvider(unitTestProviderConfiguration);
            // Initialize must come first because the plug-in subscribes to the events there;
            // registration is then raised before customization, so customize handlers see, and can
            // replace, what the registration handlers added.
            new SpecFlowGeneratorPlugin().Initialize(generatorPluginEvents, new GeneratorPluginParameters(), unitTestProviderConfiguration);
            generatorPluginEvents.RaiseRegisterDependencies(container);
            generatorPluginEvents.RaiseCustomizeDependencies(container);
            return container;
        }

        public CodeNamespace Generate(string featureFilePath)
        {
            // Full path first: for a bare name such as calc.feature, GetDirectoryName returns an
            // empty string, while the full path yields the current directory.
            var container = CreateGeneratorContainer(Path.GetDirectoryName(Path.GetFullPath(featureFilePath)));
            var document = Parse(featureFilePath);
            // Providers are tried in ascending Priority, and the first whose CanGenerate accepts
            // the document builds the generator. When none is registered or none accepts,
            // UnitTestFeatureGenerator is built with the unit test provider resolved by the name
            // in the container's UnitTestProviderConfiguration.
            var generator = container.ResolveAll<IFeatureGeneratorProvider>().OrderBy(provider => provider.Priority)
                                .FirstOrDefault(provider => provider.CanGenerate(document))?.CreateGenerator(document)
                            ?? new UnitTestFeatureGenerator(container.Resolve<IUnitTestGeneratorProvider>(container.Resolve<UnitTestProviderConfiguration>().UnitTestProvider),
                                container.Resolve<CodeDomHelper>(), container.Resolve<SpecFlowConfiguration>(), container.Resolve<IDecoratorRegistry>());
            // Class name example: a feature named 'simple calculator' becomes SimpleCalculator
            // through ToIdentifier, then SimpleCalculatorFeature, in namespace Example.
            return generator.GenerateUnitTestFixture(document, UnitTestFeatureGenerator.ToIdentifier(document.SpecFlowFeature.Name) + "Feature", "Example");
        }

        public IObjectContainer CreateTestThreadContainer(RuntimePluginEvents runtimePluginEvents)
        {
            var globalContainer = new ObjectContainer();
            // Fresh configuration objects are registered as instances, so the plug-in's handlers
            // and the provider lookup below all share these two.
            var specFlowConfiguration = new SpecFlowConfiguration();
            var unitTestProviderConfiguration = new UnitTestProviderConfiguration();
            globalContainer.RegisterInstanceAs(specFlowConfiguration);
            globalContainer.RegisterInstanceAs(unitTestProviderConfiguration);
            ApplyConfiguredProvider(unitTestProviderConfiguration);
            new SpecFlowRuntimePlugin().Initialize(runtimePluginEvents, new RuntimePluginParameters(), unitTestProviderConfiguration);
            // Same order as the generator side: Initialize subscribes, then global registration is
            // raised, then global customization with the configuration object.
            runtimePluginEvents.RaiseRegisterGlobalDependencies(globalContainer);
            runtimePluginEvents.RaiseCustomizeGlobalDependencies(globalContainer, specFlowConfiguration);
            // The runtime provider is resolved by the configured name only after the global
            // events, so registrations or name changes made by their handlers take effect. That
            // instance is then registered without a name, so unnamed resolves of
            // IUnitTestRuntimeProvider get it.
            globalContainer.RegisterInstanceAs(globalContainer.Resolve<IUnitTestRuntimeProvider>(unitTestProviderConfiguration.UnitTestProvider));

            // Child container: anything not registered here, such as the configuration and the
            // runtime provider, is resolved from the global one.
            var testThreadContainer = new ObjectContainer(globalContainer);
            testThreadContainer.RegisterTypeAs<DefaultListener, ITraceListener>();
            testThreadContainer.RegisterTypeAs<TestTracer, ITestTracer>();
            testThreadContainer.RegisterTypeAs<TestExecutionEngine, ITestExecutionEngine>();
            testThreadContainer.RegisterTypeAs<ContextManager, IContextManager>();
            testThreadContainer.RegisterTypeAs<BindingInvoker, IBindingInvoker>();
            // Bindings come from this assembly, which is how the steps and hook of CalculatorSteps
            // are found.
            testThreadContainer.RegisterInstanceAs<IBindingRegistry>(new BindingRegistry(typeof(SpecFlowHost).Assembly));
            var unusedEngineServices = new UnusedEngineServices();
            // One shared instance is registered under every interface its type implements.
            foreach (var service in typeof(UnusedEngineServices).GetInterfaces())
                testThreadContainer.RegisterInstanceAs(unusedEngineServices, service);
            // Raised last, so its handlers can override any of the test thread registrations
            // above.
            runtimePluginEvents.RaiseCustomizeTestThreadDependencies(testThreadContainer);
            return testThreadContainer;
        }

        /// <summary>
        /// Publishes the runner (null for none) where the runtime plug-in looks for it, as the runner does.
        /// </summary>
        public static void PublishRunner(ISpecRunner runner, bool dryRun)
        {
            // These are the keys SpecFlowRunnerConnector reads: publishing null makes its
            // SpecRunner null, and the flag is stored as a boxed bool so the bool? cast in
            // IsDryRun succeeds.
            AppDomain.CurrentDomain.SetData("SpecRun.SpecRunner", runner);
            // The test source path is this assembly's file, the same assembly whose bindings
            // CreateTestThreadContainer registers.
            AppDomain.CurrentDomain.SetData("SpecRun.TestSourcePath", typeof(SpecFlowHost).Assembly.Location);
            AppDomain.CurrentDomain.SetData("SpecRun.DryRun", dryRun);
        }

        /// <summary>
        /// Calls the engine as generated test code does and reports each scenario's outcome to the runner.
        /// </summary>
        public void Run(string featureFilePath, ConsoleSpecRunner runner, bool publishRunner = true)
        {
            // The dry-run flag follows the runner's setting even when no runner is published. Both
            // values are set before the plug-in is initialized and before any scenario runs.
            PublishRunner(publishRunner ? runner : null, runner.DryRun);
            var runtimePluginEvents = new RuntimePluginEvents();
            var testThreadContainer = CreateTestThreadContainer(runtimePluginEvents);
            var engine = testThreadContainer.Resolve<ITestExecutionEngine>();
            var feature = Parse(featureFilePath).SpecFlowFeature;

            engine.OnTestRunStart();
            // The feature's Gherkin language code, such as en, becomes the FeatureInfo culture.
            engine.OnFeatureStart(new FeatureInfo(new CultureInfo(feature.Language), feature.Name));
            foreach (var scenario in feature.ScenarioDefinitions)
            {
                // The tag is matched exactly, as @ignore and case-sensitive, on the feature or on
                // the scenario. For outlines it is read from the outline itself, since the
                // expanded scenarios carry no tags.
                var ignored = feature.Tags.Concat(((IHasTags)scenario).Tags).Any(tag => tag.Name == "@ignore");
                foreach (var expanded in Expand(scenario))
                {
                    // Each expanded scenario gets a new child of the test thread container, handed
                    // only to the scenario-customization handlers.
                    runtimePluginEvents.RaiseCustomizeScenarioDependencies(new ObjectContainer(testThreadContainer));
                    Exception outcome = null;
                    try
                    {
                        // Any exception from initialization, a step or OnAfterLastStep ends the
                        // scenario and becomes its outcome; the loop then goes on with the next
                        // scenario.
                        engine.OnScenarioInitialize(new ScenarioInfo(expanded.Name));
                        if (ignored)
                        {
                            engine.OnScenarioSkipped();
                        }
                        else
                        {
                            engine.OnScenarioStart();
                            // The keyword is trimmed to parse it, so 'And ' becomes And; a keyword
                            // with no enum member of that name, such as '* ' or a non-English one,
                            // makes Enum.Parse throw and fails the scenario. The untrimmed keyword
                            // is passed as well, with the doc string content and the converted
                            // table, each null when absent.
                            foreach (var step in expanded.Steps)
                                engine.Step(Enum.Parse<StepDefinitionKeyword>(step.Keyword.Trim()), step.Keyword, step.Text, (step.Argument as DocString)?.Content, ToTable(step.Argument as DataTable));
                            engine.OnAfterLastStep();
                        }
                    }
                    catch (Exception ex)
                    {
                        outcome = ex;
                    }
                    // Outside the try, so every scenario is ended, failed or not; an exception
                    // thrown here is not caught and stops the whole run.
                    engine.OnScenarioEnd();
                    runner.ReportOutcome(expanded.Name, outcome);
                }
            }
            engine.OnFeatureEnd();
            engine.OnTestRunEnd();
            runner.ReportCount();
        }

        /// <summary>
        /// A scenario, or one per example row of an outline with the row's values put into the step texts.
        /// </summary>
        private static IEnumerable<ScenarioDefinition> Expand(ScenarioDefinition scenario)
        {
            // A scenario that is not an outline passes through as a single item.
            if (!(scenario is ScenarioOutline outline))
                return new[] { scenario };
            return outline.Examples.SelectMany(examples => examples.TableBody.Select(row =>
            {
                // Zip pairs headers with cells by position and stops at the shorter of the two.
                var values = examples.TableHeader.Cells.Zip(row.Cells, (header, cell) => (Placeholder: "<" + header.Value + ">", cell.Value)).ToArray();
                // Placeholders are replaced in header order, and only step texts change; doc
                // strings and tables are kept as they are. Example: header a | b with row 1 | 2
                // turns '<a> plus <b>' into '1 plus 2'.
                var steps = outline.Steps.Select(step => new Step(step.Location, step.Keyword, values.Aggregate(step.Text, (text, value) => text.Replace(value.Placeholder, value.Value)), step.Argument));
                // Each row's scenario is named after the outline plus the row's values, for
                // example 'Add (1, 2)'; its tags and description are null.
                return new Scenario(null, row.Location, outline.Keyword, outline.Name + " (" + string.Join(", ", row.Cells.Select(cell => cell.Value)) + ")", null, steps.ToArray());
            }));
        }

        private static Table ToTable(DataTable dataTable)
        {
            // A null table gives null. Otherwise the first row becomes the header and the rest
            // become the body: | a | b | over | 1 | 2 | yields header a, b and one row 1, 2.
            var rows = dataTable?.Rows.Select(row => row.Cells.Select(cell => cell.Value).ToArray()).ToArray();
            return rows == null ? null : new Table(rows[0], rows.Skip(1));
        }
    }
}
