/*
 * Step definitions and a hook for a small calculator: Given steps collect integers into a list, a
 * When step sums them into result, and the Then step compares the two. Both fields belong to the
 * instance, and the stub BindingInvoker keeps one instance per ScenarioContext, so they start
 * empty for each new context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TechTalk.SpecFlow;

namespace Example
{
    public class CalculatorSteps
    {
        private readonly List<int> numbers = new List<int>();
        private int result;

        [BeforeScenario]
        public void WriteScenarioStart() => Console.WriteLine("hook: before scenario");

        [Given("the first number is (.*)")]
        [Given("the second number is (.*)", Culture = "en-US")]
        public void GivenTheNumberIs(int number) => numbers.Add(number);

        [Given("the numbers")]
        public void GivenTheNumbers(Table table) => numbers.AddRange(table.Rows.Select(row => int.Parse(row[0])));

        [When("the numbers are added")]
        public void WhenTheNumbersAreAdded() => result = numbers.Sum();

        [When("the numbers are divided")]
        public void WhenTheNumbersAreDivided() => throw new PendingStepException();

        [Then("the result should be (.*)")]
        public void ThenTheResultShouldBe(int expected)
        {
            if (result != expected)
                throw new Exception($"Expected {expected}, but the result was {result}");
        }
    }
}
