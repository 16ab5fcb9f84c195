using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HypervTools.Tests
{
    public class ProgramTests
    {
        // Runs the program through its own entry point and returns its exit code and console output.
        static int Run(out string output, params string[] args) {
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            Console.SetError(captured);
            try {
                object result = System.Reflection.Assembly.Load("HypervTools").EntryPoint.Invoke(null, new object[] { args });
                output = captured.ToString();
                return (int)result;
            } finally {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }

        [Fact]
        public void PrintHelpShowsUsage() {
            string output;
            Assert.Equal(1, Run(out output, "print-help"));
            Assert.Contains("Usage: [option] vmName", output);
            Assert.Contains("Create-recoverycheckpoint", output);
        }
    }
}
