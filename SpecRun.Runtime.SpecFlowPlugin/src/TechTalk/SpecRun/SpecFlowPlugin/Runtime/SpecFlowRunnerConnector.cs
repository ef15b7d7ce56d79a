using System;
using TechTalk.SpecRun.Common;

namespace TechTalk.SpecRun.SpecFlowPlugin.Runtime
{
    /// <summary>
    /// Reads what the runner publishes in the AppDomain for the tests it runs: its ISpecRunner (none
    /// when the tests are not run by the runner), the test source path and whether to do a dry run.
    /// </summary>
    internal class SpecFlowRunnerConnector
    {
        public ISpecRunner SpecRunner => AppDomain.CurrentDomain.GetData("SpecRun.SpecRunner") as ISpecRunner;

        public string TestSourcePath => AppDomain.CurrentDomain.GetData("SpecRun.TestSourcePath") as string;

        public bool IsDryRun => AppDomain.CurrentDomain.GetData("SpecRun.DryRun") as bool? ?? false;
    }
}
