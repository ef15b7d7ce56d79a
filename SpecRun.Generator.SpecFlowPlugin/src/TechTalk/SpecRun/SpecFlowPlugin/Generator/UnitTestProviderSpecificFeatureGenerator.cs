/*
 * Builds feature code through the standard SpecFlow UnitTestFeatureGenerator, but binds it to the
 * IUnitTestGeneratorProvider registered under a given name. This lets each named registration
 * decorate its class with its own provider's attributes.
 */
using System.CodeDom;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.Generator.CodeDom;
using TechTalk.SpecFlow.Generator.Generation;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Generator.UnitTestProvider;
using BoDi;

namespace TechTalk.SpecRun.SpecFlowPlugin.Generator
{
    public class UnitTestProviderSpecificFeatureGenerator : UnitTestFeatureGenerator
    {
        /// <summary>
        /// Resolves the provider by registeredName before the base constructor runs, so a missing
        /// registration fails at construction.
        /// </summary>
        public UnitTestProviderSpecificFeatureGenerator(CodeDomHelper codeDomHelper, SpecFlowConfiguration specFlowConfiguration, IDecoratorRegistry decoratorRegistry, IObjectContainer container, string registeredName) : 
            base(container.Resolve<IUnitTestGeneratorProvider>(registeredName), codeDomHelper, specFlowConfiguration, decoratorRegistry)
        {
        }
    }

}
