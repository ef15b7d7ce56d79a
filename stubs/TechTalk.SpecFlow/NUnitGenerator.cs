// Stand-in for the host framework's NUnit generator provider: marks the test class with NUnit's attributes.
using System.CodeDom;
using System.Collections.Generic;
using TechTalk.SpecFlow.Generator.CodeDom;

namespace TechTalk.SpecFlow.Generator.UnitTestProvider
{
    public class NUnitGenerator : IUnitTestGeneratorProvider
    {
        private readonly CodeDomHelper codeDomHelper;

        public NUnitGenerator(CodeDomHelper codeDomHelper)
        {
            this.codeDomHelper = codeDomHelper;
        }

        public void SetTestClass(TestClassGenerationContext generationContext, string featureTitle, string featureDescription)
        {
            // In this stub the title goes in as a Description argument of TestFixtureAttribute.
            // SpecFlow's NUnit providers add a separate DescriptionAttribute to the class instead.
            AddDescription(codeDomHelper.AddAttribute(generationContext.TestClass, "NUnit.Framework.TestFixtureAttribute"), featureTitle);
        }

        public void SetTestClassCategories(TestClassGenerationContext generationContext, IEnumerable<string> featureCategories)
        {
            AddCategories(generationContext.TestClass, featureCategories);
        }

        public void SetTestClassIgnore(TestClassGenerationContext generationContext)
        {
            codeDomHelper.AddAttribute(generationContext.TestClass, "NUnit.Framework.IgnoreAttribute");
        }

        public void SetTestMethod(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, string friendlyTestName, string testDescription = null)
        {
            AddDescription(codeDomHelper.AddAttribute(testMethod, "NUnit.Framework.TestAttribute"), friendlyTestName);
        }

        public void SetTestMethodCategories(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, IEnumerable<string> scenarioCategories)
        {
            AddCategories(testMethod, scenarioCategories);
        }

        public void SetTestMethodIgnore(TestClassGenerationContext generationContext, CodeMemberMethod testMethod)
        {
            codeDomHelper.AddAttribute(testMethod, "NUnit.Framework.IgnoreAttribute");
        }

        private static void AddDescription(CodeAttributeDeclaration attribute, string description)
        {
            attribute.Arguments.Add(new CodeAttributeArgument("Description", new CodePrimitiveExpression(description)));
        }

        private void AddCategories(CodeTypeMember member, IEnumerable<string> categories)
        {
            foreach (var category in categories)
                codeDomHelper.AddAttribute(member, "NUnit.Framework.CategoryAttribute", category);
        }

        public void FinalizeTestClass(TestClassGenerationContext generationContext) { }
        /// <summary>
        /// This and the next three methods are empty in this stub. SpecFlow's NUnit providers give
        /// these methods NUnit's setup and teardown attributes.
        /// </summary>
        public void SetTestClassInitializeMethod(TestClassGenerationContext generationContext) { }
        public void SetTestClassCleanupMethod(TestClassGenerationContext generationContext) { }
        public void SetTestInitializeMethod(TestClassGenerationContext generationContext) { }
        public void SetTestCleanupMethod(TestClassGenerationContext generationContext) { }
        public void SetTestMethodAsRow(TestClassGenerationContext generationContext, CodeMemberMethod testMethod, string scenarioTitle, string exampleSetName, string variantName, IEnumerable<KeyValuePair<string, string>> arguments) { }
    }
}
