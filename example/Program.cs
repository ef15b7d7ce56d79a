using System;
using System.Linq;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Arguments: the feature file, then optionally --provider NAME and --dry-run.
        /// </summary>
        public static void Main(string[] args)
        {
            var providerIndex = Array.IndexOf(args, "--provider");
            var host = new SpecFlowHost(providerIndex >= 0 ? args[providerIndex + 1] : null);
            Console.WriteLine(SpecFlowHost.ToCSharp(host.Generate(args[0])));
            host.Run(args[0], new ConsoleSpecRunner { DryRun = args.Contains("--dry-run") });
        }
    }
}
