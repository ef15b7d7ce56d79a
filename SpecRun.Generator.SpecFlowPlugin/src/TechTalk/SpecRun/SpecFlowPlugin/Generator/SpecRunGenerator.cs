/*
 * Implements the SpecFlow unit-test-provider hooks by decorating the generated test class and
 * methods with SpecRun attributes, which are named by their full type name strings. Hook calls
 * share state through generationContext.CustomData. SetTestClass saves the feature attribute so
 * SetTestClassCategories can add categories to it later. SetTestMethod saves the scenario
 * attribute, which then receives categories and, for outline rows, a new name and source line.
 * SetTestMethod also tracks the last scenario name and an example counter, and SetTestMethodAsRow
 * uses these to find which Examples row it is generating.
 */
using System.CodeDom;
using System.IO;
using TechTalk.SpecFlow.Generator;
using TechTalk.SpecFlow.Generator.CodeDom;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Generator.UnitTestProvider;
using TechTalk.SpecFlow.Parser;
using TechTalk.SpecFlow.Utils;
using System.Collections.Generic;
using System.Linq;
using System;
using Gherkin.Ast;

namespace TechTalk.SpecRun.SpecFlowPlugin.Generator
{
    public class SpecRunGenerator : IUnitTestGeneratorProvider
    {
        /// <summary>
        /// FEATURE_ATTR and SCENARIO_ATTR also serve as CustomData keys for the attribute
        /// declarations they create. LAST_SCENARIO_KEY and EXAMPLE_COUNT_KEY are used only as
        /// CustomData keys.
        /// </summary>
        private const string FEATUREINITIALIZE_ATTR = "TechTalk.SpecRun.FeatureInitialize";
        private const string FEATURECLEANUP_ATTR = "TechTalk.SpecRun.FeatureCleanup";
        private const string SCENARIOCLEANUP_ATTR = "TechTalk.SpecRun.ScenarioCleanup";
        private const string TESTRUNCLEANUP_ATTR = "TechTalk.SpecRun.TestRunCleanup";
        private const string FEATURE_ATTR = "TechTalk.SpecRun.FeatureAttribute";
        private const string SCENARIO_ATTR = "TechTalk.SpecRun.ScenarioAttribute";
        private const string IGNORE_ATTR = "TechTalk.SpecRun.IgnoreAttribute";
        private const string LAST_SCENARIO_KEY = "LAST_SCENARIO_KEY";
        private const string EXAMPLE_COUNT_KEY = "EXAMPLE_COUNT_KEY";

        private readonly CodeDomHelper codeDomHelper;
        private readonly ProjectSettings projectSettings;

        public SpecRunGenerator(CodeDomHelper codeDomHelper, ProjectSettings projectSettings)
        {
            this.codeDomHelper = codeDomHelper;
            this.projectSettings = projectSettings;
        }

        /// <summary>
        /// Reporting no row-test support makes SpecFlow emit one method per example row, and
        /// SetTestMethodAsRow renames each of those methods.
        /// </summary>
        public bool SupportsRowTests
        {
            get
            {
                return false;
            }
        }

        public UnitTestGeneratorTraits GetTraits()
        {
            return UnitTestGeneratorTraits.ParallelExecution;
        }

        public bool SupportsAsyncTests
        {
            get { return false; }
        }

        /// <summary>
        /// True for null, "" or a string of only whitespace such as "   ".
        /// </summary>
        private bool IsNullOrWhiteSpace(string s)
        {
            return string.IsNullOrEmpty(s) || s.Trim().Length == 0;
        }

        private void AddDescription(CodeAttributeDeclaration attribute, string description)
        {
            if (!IsNullOrWhiteSpace(description))
                attribute.Arguments.Add(new CodeAttributeArgument("Description", new CodePrimitiveExpression(description)));
        }

        /// <summary>
        /// Gherkin lines are 1-based, so a line of zero or less counts as no position.
        /// </summary>
        private bool HasPosition(Location filePosition)
        {
            return filePosition != null && filePosition.Line > 0;
        }

        /// <summary>
        /// The description is read from generationContext.Feature, not from the featureDescription
        /// parameter. The attribute keeps the title as its first positional argument, and
        /// SetTestClassCategories later inserts categories right after it.
        /// </summary>
        public virtual void SetTestClass(TestClassGenerationContext generationContext, string featureTitle, string featureDescription)
        {
            var attr = codeDomHelper.AddAttribute(generationContext.TestClass, FEATURE_ATTR, featureTitle);
            AddDescription(attr, generationContext.Feature.Description);
            AddSourceFile(attr, generationContext);
            AddSourceLine(attr, generationContext.Feature.Location);
            generationContext.CustomData[FEATURE_ATTR] = attr;
        }

        private void AddSourceFile(CodeAttributeDeclaration attribute, TestClassGenerationContext generationContext)
        {
            var sourceFile = generationContext.Document.SourceFilePath;
            if (!string.IsNullOrEmpty(sourceFile))
            {
                // A rooted path is made relative to the project folder, while a relative path is
                // kept as it is. An empty or null path adds no SourceFile argument.
                if (Path.IsPathRooted(sourceFile))
                    sourceFile = FileSystemHelper.GetRelativePath(sourceFile, projectSettings.ProjectFolder);
                attribute.Arguments.Add(new CodeAttributeArgument("SourceFile", new CodePrimitiveExpression(sourceFile)));
            }
        }

        private void AddSourceLine(CodeAttributeDeclaration attribute, Location filePosition)
        {
            if (HasPosition(filePosition))
                attribute.Arguments.Add(new CodeAttributeArgument("SourceLine", new CodePrimitiveExpression(filePosition.Line - 1)));
        }

        public virtual void SetTestClassCategories(TestClassGenerationContext generationContext, IEnumerable<string> featureCategories)
        {
            ((CodeAttributeDeclaration)generationContext.CustomData[FEATURE_ATTR]).Arguments.Insert(1, new CodeAttributeArgument(new CodeArrayCreateExpression(typeof(string), featureCategories.Select(category => new CodePrimitiveExpression(category)).Cast<CodeExpression>().ToArray())));
        }

        public virtual void SetTestClassIgnore(TestClassGenerationContext generationContext)
        {
            codeDomHelper.AddAttribute(generationContext.TestClass, IGNORE_ATTR);
        }

        /// <summary>
        /// Adds a public TestRunCleanup method carrying the SpecRun test-run-cleanup attribute. Its
        /// body calls TechTalk.SpecFlow.TestRunnerManager.GetTestRunner().OnTestRunEnd().
        /// </summary>
        public virtual void FinalizeTestClass(TestClassGenerationContext generationContext)
        {
            CodeMemberMethod finalizeMethod = new CodeMemberMethod
            {
                Name = "TestRunCleanup",
                Attributes = MemberAttributes.Public
            };
            generationContext.TestClass.Members.Add(finalizeMethod);
            var attr = codeDomHelper.AddAttribute(finalizeMethod, TESTRUNCLEANUP_ATTR);

            var onTestRunEnd = new CodeMethodInvokeExpression(new CodeMethodInvokeExpression(new CodeTypeReferenceExpression("TechTalk.SpecFlow.TestRunnerManager"), "GetTestRunner"), "OnTestRunEnd");
            finalizeMethod.Statements.Add(onTestRunEnd);
        }

        /// <summary>
        /// Left empty, so no attribute is emitted for class-level parallelization.
        /// </summary>
        public void SetTestClassParallelize(TestClassGenerationContext generationContext)
        {
        }

        public virtual void SetTestClassInitializeMethod(TestClassGenerationContext generationContext)
        {
            codeDomHelper.AddAttribute(generationContext.TestClassInitializeMethod, FEATUREINITIALIZE_ATTR);
        }

        public virtual void SetTestClassCleanupMethod(TestClassGenerationContext generationContext)
        {
            codeDomHelper.AddAttribute(generationContext.TestClassCleanupMethod, FEATURECLEANUP_ATTR);
        }

        /// <summary>
        /// Left empty, so the per-test initialize method gets no SpecRun attribute.
        /// </summary>
        public virtual void SetTestInitializeMethod(TestClassGenerationContext generationContext)
        {
        }

        public virtual void SetTestCleanupMethod(TestClassGenerationContext generationContext)
        {
            codeDomHelper.AddAttribute(generationContext.TestCleanupMethod, SCENARIOCLEANUP_ATTR);
        }

        public virtual void SetTestMethod(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, string friendlyTestName, string testDescription = null)
        {
            var scenarioAttribute = codeDomHelper.AddAttribute(testMethod, SCENARIO_ATTR, friendlyTestName);
            // Matches by exact, case-sensitive name and takes the first match. With no match the
            // attribute gets neither a Description nor a SourceLine.
            var scenario = generationContext.Feature.ScenarioDefinitions.FirstOrDefault(s => s.Name.Equals(friendlyTestName));
            if (scenario != null)
            {
                AddDescription(scenarioAttribute, scenario.Description);
                AddSourceLine(scenarioAttribute, scenario.Location);
            }
            generationContext.CustomData[SCENARIO_ATTR] = scenarioAttribute;

            object lastScenarioKeyObj;
            // The counter resets only when the scenario name changes, so repeated calls for the
            // same outline keep counting rows from 0 instead of restarting.
            if (!generationContext.CustomData.TryGetValue(LAST_SCENARIO_KEY, out lastScenarioKeyObj) || (string)lastScenarioKeyObj != friendlyTestName)
            {
                generationContext.CustomData[LAST_SCENARIO_KEY] = friendlyTestName;
                generationContext.CustomData[EXAMPLE_COUNT_KEY] = 0;
            }
        }

        public virtual void SetTestMethodIgnore(TestClassGenerationContext generationContext, CodeMemberMethod testMethod)
        {
            codeDomHelper.AddAttribute(testMethod, IGNORE_ATTR);
        }

        public virtual void SetTestMethodCategories(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, IEnumerable<string> scenarioCategories)
        {
            var scenarioAttribute = (CodeAttributeDeclaration)generationContext.CustomData[SCENARIO_ATTR];
            var scenarioCategoryExpressions = scenarioCategories.Select(category => new CodePrimitiveExpression(category)).Cast<CodeExpression>().ToArray();
            // Counts the positional (unnamed) arguments. More than one means the title plus an
            // existing category array at index 1, so the new categories are appended to that
            // array. Otherwise a new array is inserted after the title.
            if (scenarioAttribute.Arguments.Cast<CodeAttributeArgument>().Count(attr => string.IsNullOrEmpty(attr.Name)) > 1)
            {
                ((CodeArrayCreateExpression)scenarioAttribute.Arguments[1].Value).Initializers.AddRange(scenarioCategoryExpressions);
            }
            else
                scenarioAttribute.Arguments.Insert(1, new CodeAttributeArgument(new CodeArrayCreateExpression(typeof(string), scenarioCategoryExpressions)));
        }

        public virtual void SetTestMethodAsRow(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, string scenarioTitle, string exampleSetName, string variantName, IEnumerable<KeyValuePair<string, string>> arguments)
        {
            var scenarioAttribute = (CodeAttributeDeclaration)generationContext.CustomData[SCENARIO_ATTR];
            // Requires SetTestMethod to have initialized the counter. It is incremented right
            // after reading, so the next row gets the next index.
            var exampleNo = (int)generationContext.CustomData[EXAMPLE_COUNT_KEY];
            generationContext.CustomData[EXAMPLE_COUNT_KEY] = exampleNo + 1;
            Location testPosition = null;

            var scenarioOutline = generationContext.Feature.ScenarioDefinitions.OfType<ScenarioOutline>().FirstOrDefault(s => s.Name.Equals(scenarioTitle));
            if (scenarioOutline != null)
            {
                // Flattens the body rows of all example sets in order. With sets of 2 and 3 rows,
                // exampleNo 3 selects the second row of the second set. Past the end,
                // ElementAtOrDefault returns null and no source line is set.
                var nth = scenarioOutline.Examples.SelectMany(es => es.TableBody.Select(r => new { ExampleSet = es, Example = r })).ElementAtOrDefault(exampleNo);
                if (nth != null)
                {
                    testPosition = nth.Example.Location;
                    // When several example sets share this name, their ordinal among them is
                    // appended. The second unnamed set becomes "Examples 2" and the second
                    // "Positive" set becomes "Positive (2)".
                    var nameOccurences = scenarioOutline.Examples.Where(es => es.Name.Equals(exampleSetName)).ToArray();
                    if (nameOccurences.Count() > 1)
                    {
                        var ordinal = Array.IndexOf(nameOccurences, nth.ExampleSet) + 1;
                        if (string.IsNullOrEmpty(exampleSetName))
                        {
                            exampleSetName = "Examples " + ordinal;
                        }
                        else
                        {
                            exampleSetName = string.Format("{0} ({1})", exampleSetName, ordinal);
                        }
                    }
                }
            }

            // For example, title "Add", set "Positive (2)" and variant "v1" give "Add, Positive
            // (2), v1". A blank set name gives "Add, v1".
            var friendlyTestName = IsNullOrWhiteSpace(exampleSetName)
                                       ? string.Format("{0}, {1}", scenarioTitle, variantName)
                                    : string.Format("{0}, {1}, {2}", scenarioTitle, exampleSetName, variantName);

            // Index 0 is the positional title argument. The scenario's SourceLine is removed and
            // replaced with the row's own line, or left out if no row was found.
            scenarioAttribute.Arguments[0].Value = new CodePrimitiveExpression(friendlyTestName);
            RemoveAttributeArgument(scenarioAttribute, "SourceLine");
            AddSourceLine(scenarioAttribute, testPosition);
        }

        private static void RemoveAttributeArgument(CodeAttributeDeclaration scenarioAttribute, string argumentName)
        {
            var attributeArgument = scenarioAttribute.Arguments.OfType<CodeAttributeArgument>().FirstOrDefault(a => a.Name == argumentName);
            if (attributeArgument != null)
            {
                scenarioAttribute.Arguments.Remove(attributeArgument);
            }
        }

        public void SetRow(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, string scenarioTitle, IEnumerable<string> arguments, IEnumerable<string> tags, bool isIgnored)
        {
            throw new NotImplementedException();
        }

        public void SetRowTest(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, string scenarioTitle, string scenarioDescription = null)
        {
            throw new NotImplementedException();
        }
    }
}
