// Stand-in for the host framework's generator part: the document over the Gherkin AST and a plain
// UnitTestFeatureGenerator that builds a test class and lets an IUnitTestGeneratorProvider mark it.
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Gherkin.Ast;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.Generator.CodeDom;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Generator.UnitTestProvider;
using TechTalk.SpecFlow.Parser;

namespace TechTalk.SpecFlow.Parser
{
    public class SpecFlowFeature : Feature
    {
        public SpecFlowFeature(Feature feature)
            : base(feature.Tags.ToArray(), feature.Location, feature.Language, feature.Keyword, feature.Name, feature.Description, feature.Children.ToArray())
        {
        }

        public IEnumerable<ScenarioDefinition> ScenarioDefinitions => Children.Where(child => !(child is Background));
    }

    public class SpecFlowDocument : GherkinDocument
    {
        public SpecFlowDocument(SpecFlowFeature feature, Comment[] comments, string sourceFilePath) : base(feature, comments)
        {
            SourceFilePath = sourceFilePath;
        }

        public SpecFlowFeature SpecFlowFeature => (SpecFlowFeature)Feature;
        public string SourceFilePath { get; }
    }
}

namespace TechTalk.SpecFlow.Utils
{
    public static class FileSystemHelper
    {
        public static string GetRelativePath(string path, string basePath) => Path.GetRelativePath(basePath, path);
    }
}

namespace TechTalk.SpecFlow.Generator.Interfaces
{
    public class ProjectSettings
    {
        public string ProjectFolder { get; set; }
    }
}

namespace TechTalk.SpecFlow.Generator.CodeDom
{
    public class CodeDomHelper
    {
        public CodeAttributeDeclaration AddAttribute(CodeTypeMember codeTypeMember, string attributeType, params object[] attributeValues)
        {
            var attribute = new CodeAttributeDeclaration(attributeType, attributeValues.Select(value => new CodeAttributeArgument(new CodePrimitiveExpression(value))).ToArray());
            codeTypeMember.CustomAttributes.Add(attribute);
            return attribute;
        }
    }
}

namespace TechTalk.SpecFlow.Generator
{
    public class TestClassGenerationContext
    {
        public SpecFlowDocument Document { get; set; }
        public SpecFlowFeature Feature => Document.SpecFlowFeature;
        public CodeTypeDeclaration TestClass { get; set; }
        public CodeMemberMethod TestClassInitializeMethod { get; set; }
        public CodeMemberMethod TestClassCleanupMethod { get; set; }
        public CodeMemberMethod TestInitializeMethod { get; set; }
        public CodeMemberMethod TestCleanupMethod { get; set; }
        public Dictionary<string, object> CustomData { get; } = new Dictionary<string, object>();
    }
}

namespace TechTalk.SpecFlow.Generator.UnitTestConverter
{
    public interface IFeatureGenerator
    {
        CodeNamespace GenerateUnitTestFixture(SpecFlowDocument specFlowDocument, string testClassName, string targetNamespace);
    }

    public interface IFeatureGeneratorProvider
    {
        bool CanGenerate(SpecFlowDocument specFlowDocument);
        IFeatureGenerator CreateGenerator(SpecFlowDocument specFlowDocument);
        int Priority { get; }
    }

    public interface IDecoratorRegistry { }

    /// <summary>
    /// This stand-in's generator applies no decorators.
    /// </summary>
    public class DecoratorRegistry : IDecoratorRegistry { }
}

namespace TechTalk.SpecFlow.Generator.UnitTestProvider
{
    public enum UnitTestGeneratorTraits
    {
        None,
        ParallelExecution
    }

    /// <summary>
    /// SpecFlow's interface also declares GetTraits, SetRowTest and SetRow, which this stub leaves
    /// out.
    /// </summary>
    public interface IUnitTestGeneratorProvider
    {
        void SetTestClass(TestClassGenerationContext generationContext, string featureTitle, string featureDescription);
        void SetTestClassCategories(TestClassGenerationContext generationContext, IEnumerable<string> featureCategories);
        void SetTestClassIgnore(TestClassGenerationContext generationContext);
        void FinalizeTestClass(TestClassGenerationContext generationContext);
        void SetTestClassInitializeMethod(TestClassGenerationContext generationContext);
        void SetTestClassCleanupMethod(TestClassGenerationContext generationContext);
        void SetTestInitializeMethod(TestClassGenerationContext generationContext);
        void SetTestCleanupMethod(TestClassGenerationContext generationContext);
        void SetTestMethod(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, string friendlyTestName, string testDescription = null);
        void SetTestMethodCategories(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, IEnumerable<string> scenarioCategories);
        void SetTestMethodIgnore(TestClassGenerationContext generationContext, CodeMemberMethod testMethod);
        void SetTestMethodAsRow(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, string scenarioTitle, string exampleSetName, string variantName, IEnumerable<KeyValuePair<string, string>> arguments);
    }
}

namespace TechTalk.SpecFlow.Generator.Generation
{
    /// <summary>
    /// Builds the test class with its class and test init and cleanup methods and one method per
    /// scenario or outline row; the method bodies stay empty.
    /// </summary>
    public class UnitTestFeatureGenerator : IFeatureGenerator
    {
        private readonly IUnitTestGeneratorProvider testGeneratorProvider;

        public UnitTestFeatureGenerator(IUnitTestGeneratorProvider testGeneratorProvider, CodeDomHelper codeDomHelper, SpecFlowConfiguration specFlowConfiguration, IDecoratorRegistry decoratorRegistry)
        {
            // The CodeDom helper, configuration and decorator registry are ignored in this stub;
            // SpecFlow's generator uses them to build the test methods and to apply tag
            // decorators.
            this.testGeneratorProvider = testGeneratorProvider;
        }

        public CodeNamespace GenerateUnitTestFixture(SpecFlowDocument specFlowDocument, string testClassName, string targetNamespace)
        {
            var feature = specFlowDocument.SpecFlowFeature;
            var testClass = new CodeTypeDeclaration(testClassName) { IsPartial = true };
            var generationContext = new TestClassGenerationContext
            {
                Document = specFlowDocument,
                TestClass = testClass,
                TestClassInitializeMethod = AddMethod(testClass, "FeatureSetup"),
                TestClassCleanupMethod = AddMethod(testClass, "FeatureTearDown"),
                TestInitializeMethod = AddMethod(testClass, "TestInitialize"),
                TestCleanupMethod = AddMethod(testClass, "TestTearDown")
            };

            testGeneratorProvider.SetTestClass(generationContext, feature.Name, feature.Description);
            SetCategoriesAndIgnore(feature.Tags, categories => testGeneratorProvider.SetTestClassCategories(generationContext, categories), () => testGeneratorProvider.SetTestClassIgnore(generationContext));
            testGeneratorProvider.SetTestClassInitializeMethod(generationContext);
            testGeneratorProvider.SetTestClassCleanupMethod(generationContext);
            testGeneratorProvider.SetTestInitializeMethod(generationContext);
            testGeneratorProvider.SetTestCleanupMethod(generationContext);

            foreach (var scenario in feature.ScenarioDefinitions)
            {
                var methodName = ToIdentifier(scenario.Name);
                // SpecFlow generates an outline either as one row test or as one method per row,
                // depending on the provider's traits. This stub always makes one method per row,
                // numbered across all example blocks, for example Add_0 and Add_1.
                if (scenario is ScenarioOutline outline)
                {
                    var rowNumber = 0;
                    foreach (var examples in outline.Examples)
                    {
                        var variant = 0;
                        foreach (var row in examples.TableBody)
                        {
                            var testMethod = AddTestMethod(generationContext, scenario, methodName + "_" + rowNumber++);
                            var arguments = examples.TableHeader.Cells.Zip(row.Cells, (header, cell) => new KeyValuePair<string, string>(header.Value, cell.Value));
                            testGeneratorProvider.SetTestMethodAsRow(generationContext, testMethod, outline.Name, examples.Name, "Variant" + variant++, arguments);
                        }
                    }
                }
                else
                {
                    AddTestMethod(generationContext, scenario, methodName);
                }
            }

            testGeneratorProvider.FinalizeTestClass(generationContext);
            return new CodeNamespace(targetNamespace) { Types = { testClass } };
        }

        private CodeMemberMethod AddTestMethod(TestClassGenerationContext generationContext, ScenarioDefinition scenario, string methodName)
        {
            var testMethod = AddMethod(generationContext.TestClass, methodName);
            testGeneratorProvider.SetTestMethod(generationContext, testMethod, scenario.Name, scenario.Description);
            SetCategoriesAndIgnore(((IHasTags)scenario).Tags, categories => testGeneratorProvider.SetTestMethodCategories(generationContext, testMethod, categories), () => testGeneratorProvider.SetTestMethodIgnore(generationContext, testMethod));
            return testMethod;
        }

        private static void SetCategoriesAndIgnore(IEnumerable<Tag> tags, Action<string[]> setCategories, Action setIgnore)
        {
            var categories = tags.Select(tag => tag.Name.TrimStart('@')).ToArray();
            if (categories.Any())
                setCategories(categories);
            if (categories.Contains("ignore"))
                setIgnore();
        }

        private static CodeMemberMethod AddMethod(CodeTypeDeclaration testClass, string name)
        {
            var method = new CodeMemberMethod { Name = name, Attributes = MemberAttributes.Public };
            testClass.Members.Add(method);
            return method;
        }

        public static string ToIdentifier(string title) => string.Concat(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(title).Where(char.IsLetterOrDigit));
    }
}
