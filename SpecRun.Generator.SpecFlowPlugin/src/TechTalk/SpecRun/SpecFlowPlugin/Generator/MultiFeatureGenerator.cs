/*
 * Combines several unit-test-provider-specific feature generators into one, so that one feature
 * file produces one test class per configured provider. MultiFeatureGeneratorProvider splits the
 * configured provider string into labels and resolves a UnitTestProviderSpecificFeatureGenerator
 * for each trimmed label. MultiFeatureGenerator then runs these generators in order against the
 * same document. The first generator's namespace becomes the result, and the classes produced by
 * the later generators are appended to it under names derived from the first class.
 */
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.Linq;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Parser;

namespace TechTalk.SpecRun.SpecFlowPlugin.Generator
{
    internal class MultiFeatureGeneratorProvider : IFeatureGeneratorProvider
    {
        private readonly MultiFeatureGenerator multiFeatureGenerator;

        public MultiFeatureGeneratorProvider(BoDi.IObjectContainer container, TechTalk.SpecFlow.Configuration.SpecFlowConfiguration configuration, TechTalk.SpecFlow.UnitTestProvider.UnitTestProviderConfiguration unitTestProviderConfiguration)
        {
            // Both '+' and ',' act as separators, so "SpecRun+NUnit" gives the labels "SpecRun"
            // and "NUnit". The Select is lazy, and the ToArray in the MultiFeatureGenerator
            // constructor runs the container resolutions during construction.
            var generators = unitTestProviderConfiguration.UnitTestProvider
                                           .Split('+', ',')
                                           .Select(label => 
                                                        new KeyValuePair<string, IFeatureGenerator>(label.Trim(), container.Resolve<UnitTestProviderSpecificFeatureGenerator>(GetUnitTestProviderName(label))));
            multiFeatureGenerator = new MultiFeatureGenerator(generators);
        }

        private string GetUnitTestProviderName(string label)
        {
            return label.Trim();
        }

        /// <summary>
        /// Accepts every document. The single MultiFeatureGenerator built in the constructor is
        /// shared by all CreateGenerator calls.
        /// </summary>
        public bool CanGenerate(SpecFlowDocument specFlowDocument)
        {
            return true;
        }

        public IFeatureGenerator CreateGenerator(SpecFlowDocument specFlowDocument)
        {
            return multiFeatureGenerator;
        }

        public int Priority
        {
            get { return 100; }
        }
    }

    internal class MultiFeatureGenerator : IFeatureGenerator
    {
        /// <summary>
        /// Label and generator pairs in configuration order. The label is used only to suffix the
        /// names of the second and later classes.
        /// </summary>
        private readonly KeyValuePair<string, IFeatureGenerator>[] featureGenerators;

        public MultiFeatureGenerator(IEnumerable<KeyValuePair<string, IFeatureGenerator>> featureGenerators)
        {
            this.featureGenerators = featureGenerators.ToArray();
        }

        public CodeNamespace GenerateUnitTestFixture(SpecFlowDocument specFlowDocument, string testClassName, string targetNamespace)
        {
            CodeNamespace outputCodeNamespace = null;
            string firstClassName = null;
            foreach (var featureGenerator in featureGenerators)
            {
                // The first generator keeps the caller's class name. For example, first class
                // "CalculatorFeature" and label "NUnit.3" give "CalculatorFeature_NUnit3" because
                // the dots are stripped.
                if (firstClassName != null)
                    testClassName = firstClassName + "_" + featureGenerator.Key.Replace(".", "");
                var generatorOutput = featureGenerator.Value.GenerateUnitTestFixture(specFlowDocument, testClassName, targetNamespace);
                if (outputCodeNamespace == null)
                {
                    outputCodeNamespace = generatorOutput;
                    // First() throws if the first generator's namespace contains no type
                    // declaration.
                    firstClassName = outputCodeNamespace.Types.OfType<CodeTypeDeclaration>().First().Name;
                }
                else
                {
                    foreach (CodeTypeDeclaration type in generatorOutput.Types)
                    {
                        outputCodeNamespace.Types.Add(type);
                    }
                }
            }

            // Null only when the instance was built with no generators.
            return outputCodeNamespace;
        }
    }
}
