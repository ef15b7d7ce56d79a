/*
 * Implements ISpecRunner by printing each callback to the console, indented under the scenario
 * lines. It also tallies scenario outcomes by name in outcomeCounts, so ReportCount can print the
 * totals once the run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TechTalk.SpecRun.Common;

namespace Example
{
    /// <summary>
    /// The runner's part, as the example plays it: prints each call that the runtime plug-in makes,
    /// the outcome of each scenario and a closing count.
    /// </summary>
    public class ConsoleSpecRunner : ISpecRunner
    {
        private readonly Dictionary<string, int> outcomeCounts = new Dictionary<string, int>();

        public bool IsInitialized { get; set; } = true;
        public bool DryRun { get; set; }

        public void StartArrangeStep() => Console.WriteLine("  [arrange]");
        public void StartActStep() => Console.WriteLine("  [act]");
        public void StartAssertStep() => Console.WriteLine("  [assert]");
        public void WriteBusinessMessage(string message) => Console.WriteLine("  business: " + message);
        public void WriteTechMessage(string message) => Console.WriteLine("  tech: " + message);

        public void LogStepBinding(TraceEventStepBindingInformation information) =>
            Console.WriteLine($"  binding: '{information.StepText}' -> {information.MethodName} /{information.Regex}/ {information.Culture}, {information.Attributes.Count} attribute(s)");

        public void ReportOutcome(string scenarioTitle, Exception exception)
        {
            // A null exception is a pass, a TestOutcomeException names its own outcome in lower
            // case, and any other exception counts as failed.
            var outcome = exception == null ? "passed" : (exception as TestOutcomeException)?.Outcome.ToString().ToLowerInvariant() ?? "failed";
            // GetValueOrDefault gives 0 for an outcome not seen yet, so its first report stores 1.
            outcomeCounts[outcome] = outcomeCounts.GetValueOrDefault(outcome) + 1;
            // Only failures print the message; exception is never null there, because a null
            // exception always yields passed.
            Console.WriteLine($"{scenarioTitle}: {outcome}" + (outcome == "failed" ? ": " + exception.Message : ""));
        }

        /// <summary>
        /// Prints, for example, 'Scenarios: 3 passed, 1 failed'.
        /// </summary>
        public void ReportCount() => Console.WriteLine("Scenarios: " + string.Join(", ", outcomeCounts.Select(count => $"{count.Value} {count.Key}")));
    }
}
