/*
 * Plugs SpecRun into the SpecFlow generator as the unit test provider. Initialize fixes the
 * provider name and subscribes to two container events. RegisterDependencies registers
 * SpecRunGenerator and the feature generator under provider names. When the configured name
 * combines providers with '+', CustomizeDependencies also registers MultiFeatureGeneratorProvider,
 * which gives each provider its own class. The names registered here are the keys that
 * MultiFeatureGeneratorProvider and UnitTestProviderSpecificFeatureGenerator resolve by.
 */
using System.CodeDom;
using System.Linq;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.Generator;
using TechTalk.SpecFlow.Generator.CodeDom;
using TechTalk.SpecFlow.Generator.Interfaces;
using TechTalk.SpecFlow.Generator.Plugins;
using TechTalk.SpecFlow.Generator.UnitTestConverter;
using TechTalk.SpecFlow.Generator.UnitTestProvider;
using TechTalk.SpecFlow.Parser;
using TechTalk.SpecFlow.UnitTestProvider;
using IObjectContainer = BoDi.IObjectContainer;
using TechTalk.SpecRun.Common;
using TechTalk.SpecFlow.Generator.Generation;
using Gherkin.Ast;

namespace TechTalk.SpecRun.SpecFlowPlugin.Generator
{
    public class SpecFlowGeneratorPlugin : IGeneratorPlugin
    {
        public const string SpecRunUnitTestProviderName = "SpecRun";

        /// <summary>
        /// Set in Initialize and read later by the customize handler, so Initialize must run before
        /// the events fire.
        /// </summary>
        private UnitTestProviderConfiguration _unitTestProviderConfiguration;

        public void Initialize(GeneratorPluginEvents generatorPluginEvents, GeneratorPluginParameters generatorPluginParameters, UnitTestProviderConfiguration unitTestProviderConfiguration)
        {
            // Forces the SpecRun provider before the dependency events fire, so later lookups by
            // provider name find SpecRun registrations; a configured "SpecRun+X" provider is kept.
            if (unitTestProviderConfiguration.UnitTestProvider?.StartsWith(SpecRunUnitTestProviderName + "+") != true)
            {
                unitTestProviderConfiguration.UseUnitTestProvider(SpecRunUnitTestProviderName);
            }
            _unitTestProviderConfiguration = unitTestProviderConfiguration;

            generatorPluginEvents.CustomizeDependencies += GeneratorPluginEventsOnCustomizeDependencies;
            generatorPluginEvents.RegisterDependencies += GeneratorPluginEvents_RegisterDependencies;
        }

        private void GeneratorPluginEventsOnCustomizeDependencies(object sender, CustomizeDependenciesEventArgs e)
        {
            // Only a combined name such as "SpecRun+NUnit" adds the multi-class provider,
            // registered under the name "specrun-multi". A plain "SpecRun" keeps the default
            // feature generation.
            if (_unitTestProviderConfiguration.UnitTestProvider.Contains("+"))
            {
                e.ObjectContainer.RegisterTypeAs<MultiFeatureGeneratorProvider, IFeatureGeneratorProvider>("specrun-multi");
            }
        }

        private void GeneratorPluginEvents_RegisterDependencies(object sender, RegisterDependenciesEventArgs e)
        {
            IObjectContainer objectContainer = e.ObjectContainer;
            // Registers SpecRunGenerator under "SpecRun" and also under "SpecRun+X" for each
            // additional provider X, so a combined configured name still resolves to
            // SpecRunGenerator. The feature generator is registered under each bare name X, which
            // matches the labels that MultiFeatureGeneratorProvider splits out.
            objectContainer.RegisterTypeAs<SpecRunGenerator, IUnitTestGeneratorProvider>(SpecRunUnitTestProviderName);
            objectContainer.RegisterTypeAs<UnitTestProviderSpecificFeatureGenerator, UnitTestProviderSpecificFeatureGenerator>(SpecRunUnitTestProviderName);
            foreach(var additionalUnitTestProvider in SupportedAdditionalUnitTestProviders.List)
            {
                objectContainer.RegisterTypeAs<SpecRunGenerator, IUnitTestGeneratorProvider>(SpecRunUnitTestProviderName + "+" + additionalUnitTestProvider);
                objectContainer.RegisterTypeAs<UnitTestProviderSpecificFeatureGenerator, UnitTestProviderSpecificFeatureGenerator>(additionalUnitTestProvider);
            }
        }
    }
}
