/*
 * Holds the assembly's identity and version as compile-time constants. The private constructor
 * prevents instances, so the members are read only as ThisAssembly constants.
 */
using System.Reflection;

internal sealed class ThisAssembly 
{
	internal const string AssemblyVersion = "3.2.0.0";
	internal const string AssemblyFileVersion = "3.2.13.41183";
	internal const string AssemblyInformationalVersion = "3.2.13+gdfa0c372fe";
	internal const string AssemblyName = "SpecRun.Generator.SpecFlowPlugin";
	internal const string AssemblyTitle = "SpecRun.Generator.SpecFlowPlugin";
	internal const string AssemblyConfiguration = "Release";

	internal const string RootNamespace = "TechTalk.SpecRun.SpecFlowPlugin.Generator";

	private ThisAssembly()
	{
	}

}
