/*
 * Contract for testing whether the current step has a binding, and for building trace information
 * about it.
 */
using TechTalk.SpecFlow.Infrastructure;
using TechTalk.SpecRun.Common;

namespace TechTalk.SpecRun.SpecFlowPlugin.Runtime
{
    interface IStepBindingInformationCollector
    {
        bool CanCollect(IContextManager contextManager);

        TraceEventStepBindingInformation Collect(IContextManager contextManager);
    }
}
