/*
 * Smoke tests for the sample craft as loaded and played by the runner: which windows open, and
 * what the debug field prints to the console.
 */
using System;
using System.IO;
using KSP;
using Xunit;

namespace SyveTo.Tests
{
    /// <summary>The start: a craft loaded and played by the runner.</summary>
    public class FlightTests
    {
        [Fact]
        public void SampleCraftOpensTheModulesWindows()
        {
            FlightRunner.Load(Host.SampleCraft());
            FlightRunner.Frame();
            Assert.Equal(new[] { "[ ] main", "slider main: 0", "[ ] air", "slider air: 0" }, Host.Rows("Engine Control"));
            // The transfer window stays closed until its menu entry is pressed and a frame has
            // passed.
            Assert.Null(Host.Rows("LiquidFuel Transfer"));

            Host.Menu("pod", "Toggle Transfer");
            FlightRunner.Frame();
            Assert.Equal(new[] { "Transfer Mode: Focused", "Resource Type: LiquidFuel", "Maximum Range: 1000 Meters", "Maximum Flow: 10 / Second",
                "Local Available: 100.00", "Local Capacity: 200.00", "[Choose Target]", "[Close]" }, Host.Rows("LiquidFuel Transfer"));
        }

        [Fact]
        public void DebugFieldPrintsTheModulesDebugLines()
        {
            // The console is captured only while loading, because that is when the debug lines are
            // printed. The finally block restores it even if the load throws.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                FlightRunner.Load(Host.SampleCraft().Replace("name = ModuleCleverLiquidEngine", "name = ModuleCleverLiquidEngine\ndebug = True"));
            }
            finally
            {
                Console.SetOut(console);
            }
            // Only the module with debug = True prints lines; the jet's field stays silent.
            Assert.Contains("DEBUG [maxThrust]: 200", output.ToString());
            Assert.DoesNotContain("DEBUG [maximumEnginePower]", output.ToString());
        }
    }
}
