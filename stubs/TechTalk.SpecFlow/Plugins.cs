// Stand-in for the host framework's plug-in contract: configuration and the events the hosts raise.
using System;
using BoDi;
using TechTalk.SpecFlow.Configuration;
using TechTalk.SpecFlow.Plugins;
using TechTalk.SpecFlow.UnitTestProvider;

namespace TechTalk.SpecFlow.Configuration
{
    public class SpecFlowConfiguration
    {
        /// <summary>
        /// Defaults to true in this stub, while SpecFlow's configuration defaults trace timings to
        /// false.
        /// </summary>
        public bool TraceTimings { get; set; } = true;
    }
}

namespace TechTalk.SpecFlow.UnitTestProvider
{
    /// <summary>
    /// The last call of UseUnitTestProvider names the provider.
    /// </summary>
    public class UnitTestProviderConfiguration
    {
        public string UnitTestProvider { get; private set; }

        public void UseUnitTestProvider(string unitTestProvider)
        {
            UnitTestProvider = unitTestProvider;
        }
    }

    public interface IUnitTestRuntimeProvider
    {
        void TestPending(string message);
        void TestInconclusive(string message);
        void TestIgnore(string message);
    }
}

namespace TechTalk.SpecFlow.Plugins
{
    public class ObjectContainerEventArgs : EventArgs
    {
        public ObjectContainerEventArgs(IObjectContainer objectContainer)
        {
            ObjectContainer = objectContainer;
        }

        public IObjectContainer ObjectContainer { get; }
    }

    public class RegisterGlobalDependenciesEventArgs : ObjectContainerEventArgs
    {
        public RegisterGlobalDependenciesEventArgs(IObjectContainer objectContainer) : base(objectContainer) { }
    }

    public class CustomizeGlobalDependenciesEventArgs : ObjectContainerEventArgs
    {
        public CustomizeGlobalDependenciesEventArgs(IObjectContainer objectContainer, SpecFlowConfiguration specFlowConfiguration) : base(objectContainer)
        {
            SpecFlowConfiguration = specFlowConfiguration;
        }

        public SpecFlowConfiguration SpecFlowConfiguration { get; }
    }

    public class CustomizeTestThreadDependenciesEventArgs : ObjectContainerEventArgs
    {
        public CustomizeTestThreadDependenciesEventArgs(IObjectContainer objectContainer) : base(objectContainer) { }
    }

    public class CustomizeScenarioDependenciesEventArgs : ObjectContainerEventArgs
    {
        public CustomizeScenarioDependenciesEventArgs(IObjectContainer objectContainer) : base(objectContainer) { }
    }

    public class RuntimePluginParameters { }

    public interface IRuntimePlugin
    {
        void Initialize(RuntimePluginEvents runtimePluginEvents, RuntimePluginParameters runtimePluginParameters, UnitTestProviderConfiguration unitTestProviderConfiguration);
    }

    /// <summary>
    /// The Raise methods are public in this stub but internal in SpecFlow, and SpecFlow's class
    /// also has a ConfigurationDefaults event, which is missing here.
    /// </summary>
    public class RuntimePluginEvents
    {
        public event EventHandler<RegisterGlobalDependenciesEventArgs> RegisterGlobalDependencies;
        public event EventHandler<CustomizeGlobalDependenciesEventArgs> CustomizeGlobalDependencies;
        public event EventHandler<CustomizeTestThreadDependenciesEventArgs> CustomizeTestThreadDependencies;
        public event EventHandler<CustomizeScenarioDependenciesEventArgs> CustomizeScenarioDependencies;

        public void RaiseRegisterGlobalDependencies(IObjectContainer objectContainer) =>
            RegisterGlobalDependencies?.Invoke(this, new RegisterGlobalDependenciesEventArgs(objectContainer));

        public void RaiseCustomizeGlobalDependencies(IObjectContainer objectContainer, SpecFlowConfiguration specFlowConfiguration) =>
            CustomizeGlobalDependencies?.Invoke(this, new CustomizeGlobalDependenciesEventArgs(objectContainer, specFlowConfiguration));

        public void RaiseCustomizeTestThreadDependencies(IObjectContainer objectContainer) =>
            CustomizeTestThreadDependencies?.Invoke(this, new CustomizeTestThreadDependenciesEventArgs(objectContainer));

        public void RaiseCustomizeScenarioDependencies(IObjectContainer objectContainer) =>
            CustomizeScenarioDependencies?.Invoke(this, new CustomizeScenarioDependenciesEventArgs(objectContainer));
    }
}

namespace TechTalk.SpecFlow.Generator.Plugins
{
    public class RegisterDependenciesEventArgs : ObjectContainerEventArgs
    {
        public RegisterDependenciesEventArgs(IObjectContainer objectContainer) : base(objectContainer) { }
    }

    public class CustomizeDependenciesEventArgs : ObjectContainerEventArgs
    {
        public CustomizeDependenciesEventArgs(IObjectContainer objectContainer) : base(objectContainer) { }
    }

    public class GeneratorPluginParameters { }

    public interface IGeneratorPlugin
    {
        void Initialize(GeneratorPluginEvents generatorPluginEvents, GeneratorPluginParameters generatorPluginParameters, UnitTestProviderConfiguration unitTestProviderConfiguration);
    }

    /// <summary>
    /// SpecFlow's generator plug-in events also include ConfigurationDefaults, which this stub
    /// lacks, and SpecFlow raises its events through internal methods rather than public ones.
    /// </summary>
    public class GeneratorPluginEvents
    {
        public event EventHandler<RegisterDependenciesEventArgs> RegisterDependencies;
        public event EventHandler<CustomizeDependenciesEventArgs> CustomizeDependencies;

        public void RaiseRegisterDependencies(IObjectContainer objectContainer) =>
            RegisterDependencies?.Invoke(this, new RegisterDependenciesEventArgs(objectContainer));

        public void RaiseCustomizeDependencies(IObjectContainer objectContainer) =>
            CustomizeDependencies?.Invoke(this, new CustomizeDependenciesEventArgs(objectContainer));
    }
}
