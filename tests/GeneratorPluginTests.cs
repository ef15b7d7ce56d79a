/*
 * Checks the SpecRun generator plug-in end to end through SpecFlowHost. One test resolves
 * registrations from the generator container, and the others generate C# from a feature file and
 * look for expected attribute text in it. Most tests read Calculator.feature, so their expected
 * titles, tags and source lines follow that file; two build a small feature in a temporary file
 * instead. The last two tests inspect CodeDom objects, meaning attribute arguments and generated
 * types, rather than text.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using TechTalk.SpecFlow.Generator;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Generator.UnitTestProvider;
using TechTalk.SpecFlow.UnitTestProvider;
using TechTalk.SpecRun.SpecFlowPlugin.Generator;
using Xunit;

namespace Tests
{
    public class GeneratorPluginTests
    {
        /// <summary>
        /// Calculator.feature is read from beside the test assembly. The titles, tags, descriptions
        /// and source lines asserted below come from that file.
        /// </summary>
        private static readonly string FeaturePath = Path.Combine(AppContext.BaseDirectory, "Calculator.feature");

        /// <summary>
        /// Collapses every whitespace run to one space so that expected text can span line breaks
        /// and indentation. For example, a newline and four spaces after an attribute become a
        /// single space before the method.
        /// </summary>
        private static string Generate(string featurePath) =>
            Regex.Replace(SpecFlowHost.ToCSharp(new SpecFlowHost().Generate(featurePath)), @"\s+", " ");

        private static string GenerateIgnoredFeatureWithExampleSets()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".feature");
            // The feature carries an @ignore tag. Blank has one unnamed example set, and Named has
            // two sets that share the name Fast; each set has one data row.
            File.WriteAllText(path, "@ignore\nFeature: Sets\n\nScenario Outline: Blank\n  Given <x>\n\n  Examples:\n    | x |\n    | 1 |\n\n" +
                                    "Scenario Outline: Named\n  Given <x>\n\n  Examples: Fast\n    | x |\n    | 1 |\n\n  Examples: Fast\n    | x |\n    | 2 |\n");
            return Generate(path);
        }

        [Fact]
        public void RegistrationPinsSpecRunAndRegistersItsGenerators()
        {
            var container = new SpecFlowHost().CreateGeneratorContainer(AppContext.BaseDirectory);

            Assert.Equal("SpecRun", container.Resolve<UnitTestProviderConfiguration>().UnitTestProvider);
            Assert.IsType<SpecRunGenerator>(container.Resolve<IUnitTestGeneratorProvider>("SpecRun"));
            Assert.IsType<SpecRunGenerator>(container.Resolve<IUnitTestGeneratorProvider>("SpecRun+NUnit"));
            Assert.NotNull(container.Resolve<UnitTestProviderSpecificFeatureGenerator>("NUnit"));
            // With the plain SpecRun provider no feature generator provider is registered. The
            // combined-provider test below expects exactly one.
            Assert.Empty(container.ResolveAll<IFeatureGeneratorProvider>());
        }

        [Fact]
        public void ClassIsMarkedForTheRunner()
        {
            var code = Generate(FeaturePath);

            Assert.Contains("[TechTalk.SpecRun.FeatureAttribute(\"Calculator\", new string[] { \"calculator\"}, Description=\" Adds numbers so that no sum goes wrong\", " +
                            "SourceFile=\"Calculator.feature\", SourceLine=1)] public partial class CalculatorFeature {", code);
            Assert.Contains("[TechTalk.SpecRun.FeatureInitialize()] public virtual void FeatureSetup()", code);
            Assert.Contains("[TechTalk.SpecRun.FeatureCleanup()] public virtual void FeatureTearDown()", code);
            Assert.Contains("[TechTalk.SpecRun.ScenarioCleanup()] public virtual void TestTearDown()", code);
            Assert.Contains("[TechTalk.SpecRun.TestRunCleanup()] public virtual void TestRunCleanup() { TechTalk.SpecFlow.TestRunnerManager.GetTestRunner().OnTestRunEnd(); }", code);
        }

        [Fact]
        public void RelativeSourceFileIsKept()
        {
            // This path is relative to the current directory. SourceFile must show it exactly as
            // passed, not as a full path or a bare file name.
            var relativePath = Path.GetRelativePath(Environment.CurrentDirectory, FeaturePath);

            Assert.Contains($"SourceFile=\"{relativePath}\"", Generate(relativePath));
        }

        [Fact]
        public void IgnoredFeatureGetsIgnoreAttribute()
        {
            Assert.Contains("[TechTalk.SpecRun.IgnoreAttribute()] public partial class SetsFeature", GenerateIgnoredFeatureWithExampleSets());
        }

        [Fact]
        public void ScenariosAreMarkedForTheRunner()
        {
            var code = Generate(FeaturePath);

            Assert.Contains("[TechTalk.SpecRun.ScenarioAttribute(\"Add two numbers\", new string[] { \"smoke\"}, SourceLine=5)] public virtual void AddTwoNumbers()", code);
            Assert.Contains("[TechTalk.SpecRun.ScenarioAttribute(\"Add a list of numbers\", Description=\" Sums every number of the table\", SourceLine=11)]", code);
            // The ignore tag stays in the category array and also adds IgnoreAttribute right after
            // the ScenarioAttribute.
            Assert.Contains("[TechTalk.SpecRun.ScenarioAttribute(\"Multiply two numbers\", new string[] { \"ignore\"}, SourceLine=36)] [TechTalk.SpecRun.IgnoreAttribute()]", code);
        }

        [Fact]
        public void OutlineRowsGetOneMethodEachWithTheirLine()
        {
            var code = Generate(FeaturePath);

            // Each data row gets its own method. The Variant number counts rows from zero within a
            // set, and SourceLine follows the row: 49 and then 50 for the two rows of the first
            // set.
            Assert.Contains("ScenarioAttribute(\"Add, Examples 1, Variant0\", SourceLine=49)", code);
            Assert.Contains("ScenarioAttribute(\"Add, Examples 1, Variant1\", SourceLine=50)", code);
            Assert.Contains("ScenarioAttribute(\"Add, Examples 2, Variant0\", SourceLine=54)", code);
            Assert.Contains("ScenarioAttribute(\"Add, Fast, Variant0\", SourceLine=58)", code);
        }

        [Fact]
        public void ExampleSetNamesAreLeftOutWhenBlankAndNumberedWhenShared()
        {
            var code = GenerateIgnoredFeatureWithExampleSets();

            // The expected SourceLine values 8, 15 and 19 are each one less than the lines of the
            // data rows in the written text, which are 9, 16 and 20 counted from 1.
            Assert.Contains("ScenarioAttribute(\"Blank, Variant0\", SourceLine=8)", code);
            Assert.Contains("ScenarioAttribute(\"Named, Fast (1), Variant0\", SourceLine=15)", code);
            Assert.Contains("ScenarioAttribute(\"Named, Fast (2), Variant0\", SourceLine=19)", code);
        }

        [Fact]
        public void CategoriesAreAddedToAnExistingCategoryArray()
        {
            var generator = new SpecFlowHost().CreateGeneratorContainer(AppContext.BaseDirectory).Resolve<IUnitTestGeneratorProvider>("SpecRun");
            var generationContext = new TestClassGenerationContext { Document = SpecFlowHost.Parse(FeaturePath) };
            var testMethod = new CodeMemberMethod();

            // SetTestMethod adds the ScenarioAttribute as the method's first attribute. Each
            // category call then adds to that attribute's category array (argument 1) rather than
            // adding a second array, so fast and then slow give one array holding fast and slow.
            generator.SetTestMethod(generationContext, testMethod, "Add two numbers");
            generator.SetTestMethodCategories(generationContext, testMethod, new[] { "fast" });
            generator.SetTestMethodCategories(generationContext, testMethod, new[] { "slow" });

            var categories = (CodeArrayCreateExpression)testMethod.CustomAttributes[0].Arguments[1].Value;
            Assert.Equal(new object[] { "fast", "slow" }, categories.Initializers.Cast<CodePrimitiveExpression>().Select(category => category.Value));
        }

        [Fact]
        public void CombinedProviderGeneratesTheRunnersClassAndTheOtherProvidersClass()
        {
            var host = new SpecFlowHost("SpecRun+NUnit");

            // With SpecRun+NUnit a single MultiFeatureGeneratorProvider is registered. Generation
            // then yields two classes: the runner's class first, then an NUnit class named with an
            // _NUnit suffix.
            Assert.IsType<MultiFeatureGeneratorProvider>(host.CreateGeneratorContainer(AppContext.BaseDirectory).ResolveAll<IFeatureGeneratorProvider>().Single());
            var types = host.Generate(FeaturePath).Types.Cast<CodeTypeDeclaration>().ToArray();
            Assert.Equal(new[] { "CalculatorFeature", "CalculatorFeature_NUnit" }, types.Select(type => type.Name));
            Assert.Equal("TechTalk.SpecRun.FeatureAttribute", types[0].CustomAttributes[0].Name);
            Assert.Equal("NUnit.Framework.TestFixtureAttribute", types[1].CustomAttributes[0].Name);
        }
    }
}
