// Stand-in for the runner's shared types (TechTalk.SpecRun.Common) that the plug-ins call; whoever runs
// the tests publishes an ISpecRunner for the runtime plug-in to report to.
using System;
using System.Collections.Generic;

namespace TechTalk.SpecRun.Common
{
    public static class SupportedAdditionalUnitTestProviders
    {
        public static readonly string[] List = { "NUnit" };
    }

    public interface ISpecRunner
    {
        bool IsInitialized { get; }
        void StartArrangeStep();
        void StartActStep();
        void StartAssertStep();
        void WriteBusinessMessage(string message);
        void WriteTechMessage(string message);
        void LogStepBinding(TraceEventStepBindingInformation stepBindingInformation);
    }

    public enum TestOutcome
    {
        Pending,
        Inconclusive,
        Ignored
    }

    /// <summary>
    /// Ends the running test; the runner reads its Outcome.
    /// </summary>
    public class TestOutcomeException : Exception
    {
        public TestOutcomeException(TestOutcome outcome, string message) : base(message)
        {
            Outcome = outcome;
        }

        public TestOutcome Outcome { get; }
    }

    public static class SpecRunner
    {
        public static void TestPending(string message) => throw new TestOutcomeException(TestOutcome.Pending, message);

        public static void TestInconclusive(string message) => throw new TestOutcomeException(TestOutcome.Inconclusive, message);

        public static void TestIgnored(string message) => throw new TestOutcomeException(TestOutcome.Ignored, message);
    }

    public enum StepDefinitionType
    {
        Given,
        When,
        Then
    }

    public class StepInstanceInformation
    {
        public StepInstanceInformation(StepDefinitionType stepDefinitionType, string text, string multilineText, string table, string keyword)
        {
            StepDefinitionType = stepDefinitionType;
            Text = text;
            MultilineText = multilineText;
            Table = table;
            Keyword = keyword;
        }

        public StepDefinitionType StepDefinitionType { get; }
        public string Text { get; }
        public string MultilineText { get; }
        public string Table { get; }
        public string Keyword { get; }
    }

    public class AttributeInformation
    {
        public string Regex { get; set; }
        public string Culture { get; set; }
    }

    public class TraceEventStepBindingInformation
    {
        public TraceEventStepBindingInformation(string stepText, string methodName, string regex, StepInstanceInformation stepInstance, string culture)
        {
            StepText = stepText;
            MethodName = methodName;
            Regex = regex;
            StepInstance = stepInstance;
            Culture = culture;
        }

        public string StepText { get; }
        public string MethodName { get; }
        public string Regex { get; }
        public StepInstanceInformation StepInstance { get; }
        public string Culture { get; }
        public List<AttributeInformation> Attributes { get; } = new List<AttributeInformation>();
    }

    public interface ITestAssemblyFullPathProvider
    {
        string TestAssemblyFullPath { get; }
    }

    public class TestAssemblyFullPathProvider : ITestAssemblyFullPathProvider
    {
        public TestAssemblyFullPathProvider(string testAssemblyFullPath)
        {
            TestAssemblyFullPath = testAssemblyFullPath;
        }

        public string TestAssemblyFullPath { get; }
    }
}
