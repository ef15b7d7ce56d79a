/*
 * Builds a TraceEventStepBindingInformation for the step currently held by the context manager. It
 * combines the step text, the matched binding's method name and regex, the step instance details
 * and the feature's binding culture. When the binding is backed by a reflected method, each step
 * definition attribute on that method is added with its regex and culture. CanCollect only reports
 * whether a binding was matched; Collect does not call it and still returns a result when no
 * binding matched.
 */
using System;
using System.Reflection;
using TechTalk.SpecFlow;
using TechTalk.SpecFlow.Bindings;
using TechTalk.SpecFlow.Bindings.Reflection;
using TechTalk.SpecFlow.Infrastructure;
using TechTalk.SpecRun.Common;
using StepDefinitionType = TechTalk.SpecRun.Common.StepDefinitionType;

namespace TechTalk.SpecRun.SpecFlowPlugin.Runtime
{
    class StepBindingInformationCollector : IStepBindingInformationCollector
    {
        public TraceEventStepBindingInformation Collect(IContextManager contextManager)
        {
            // The null-conditional chain yields null when no binding matched, leaving both the
            // method name and the regex null in the result.
            var stepBinding = contextManager?.StepContext?.StepInfo?.BindingMatch?.StepBinding;

            MethodInfo methodInfo = null;
            // methodInfo is set only for a MethodBinding whose method is a RuntimeBindingMethod;
            // other bindings keep a null method name and get no attributes.
            if (stepBinding is MethodBinding binding)
            {
                if (binding.Method is RuntimeBindingMethod runtimeBindingMethod)
                {
                    methodInfo = runtimeBindingMethod.MethodInfo;
                }
            }

            // Unlike the chain above, StepContext and StepInfo are dereferenced directly, so both
            // must be non-null here.
            var stepInfo = contextManager.StepContext.StepInfo;
            var stepInstance = stepInfo.StepInstance;
            StepInstanceInformation stepInstanceInformation;
            if (stepInstance != null)
            {
                stepInstanceInformation = new StepInstanceInformation(ConvertStepDefinitionType(stepInstance.StepDefinitionType), stepInstance.Text, stepInstance.MultilineTextArgument,
                    stepInstance.TableArgument?.ToString(false, true), stepInstance.Keyword);
            }
            else
            {
                // Without a step instance, the keyword is built from the definition type plus a
                // space; for example, When gives 'When '.
                stepInstanceInformation = new StepInstanceInformation(ConvertStepDefinitionType(stepInfo.StepDefinitionType), stepInfo.Text, stepInfo.MultilineText, stepInfo.Table?.ToString(false, true), stepInfo.StepDefinitionType + " ");
            }

            var bindingInformation = new TraceEventStepBindingInformation(stepInfo.Text, methodInfo?.Name, stepBinding?.Regex.ToString(), stepInstanceInformation, contextManager.FeatureContext.BindingCulture.Name);

            if (methodInfo != null)
            {
                // Each matching attribute becomes one entry, so a method carrying both a Given and
                // a When attribute yields two.
                foreach (var attr in methodInfo.GetCustomAttributes())
                {
                    if (attr is StepDefinitionBaseAttribute stepDefinitionBaseAttribute)
                    {
                        bindingInformation.Attributes.Add(new AttributeInformation()
                        {
                            Regex = stepDefinitionBaseAttribute.Regex,
                            Culture = GetCulture(contextManager, stepDefinitionBaseAttribute)
                        });
                    }
                }
            }

            return bindingInformation;
        }

        public bool CanCollect(IContextManager contextManager)
        {
            var stepBinding = contextManager?.StepContext?.StepInfo?.BindingMatch?.StepBinding;
            return stepBinding != null;
        }

        private string GetCulture(IContextManager contextManager, StepDefinitionBaseAttribute stepAttribute)
        {
            // An attribute culture that is null, empty or whitespace falls back to the feature's
            // binding culture name.
            if (!string.IsNullOrWhiteSpace(stepAttribute.Culture))
            {
                return stepAttribute.Culture;
            }
            return contextManager.FeatureContext.BindingCulture.Name;
        }

        private StepDefinitionType ConvertStepDefinitionType(TechTalk.SpecFlow.Bindings.StepDefinitionType stepDefinitionType)
        {
            switch (stepDefinitionType)
            {
                case TechTalk.SpecFlow.Bindings.StepDefinitionType.Given:
                    return StepDefinitionType.Given;
                case TechTalk.SpecFlow.Bindings.StepDefinitionType.When:
                    return StepDefinitionType.When;
                case TechTalk.SpecFlow.Bindings.StepDefinitionType.Then:
                    return StepDefinitionType.Then;
                // Any type other than Given, When or Then throws here, which makes Collect fail.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
