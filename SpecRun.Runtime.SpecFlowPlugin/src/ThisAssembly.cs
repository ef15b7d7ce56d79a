using System.Reflection;

// ReSharper disable OnlyUseAttributeForTypesAndMembers

// ReSharper disable CheckNamespace
// ReSharper disable RedundantNameQualifier

/// <summary>
/// Provides access to the current version of the assembly, as well as build and VCS information.
/// </summary>
internal sealed class ThisAssembly
{
    /// <summary>
    /// Version "3.0.0.0".
    /// </summary>
    internal const string AssemblyVersion = "3.0.0.0";

    /// <summary>
    /// FileVersion "3.0.391.49798".
    /// </summary>
    internal const string AssemblyFileVersion = "3.0.391.49798";

    /// <summary>
    /// InformationalVersion "3.0.391+g86c2c8e804".
    /// </summary>
    internal const string AssemblyInformationalVersion = "3.0.391+g86c2c8e804";

    /// <summary>
    /// Name "SpecRun.Runtime.SpecFlowPlugin".
    /// </summary>
    internal const string AssemblyName = "SpecRun.Runtime.SpecFlowPlugin";

    /// <summary>
    /// Title "SpecRun.Runtime.SpecFlowPlugin".
    /// </summary>
    internal const string AssemblyTitle = "SpecRun.Runtime.SpecFlowPlugin";
    
    /// <summary>
    /// Configuration "Release".
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// RootNamespace "TechTalk.SpecRun.SpecFlowPlugin.Runtime".
    /// </summary>
    internal const string RootNamespace = "TechTalk.SpecRun.SpecFlowPlugin.Runtime";

    /// <summary>
    /// The constructor is private, so this class only exposes its constants and is never
    /// instantiated.
    /// </summary>
    private ThisAssembly()
    {
    }
}
