/*
 * Tests the self-destruct fuse on a three-part drone whose core also opens the transfer and engine
 * windows. Arming the fuse renames the menu entry, and pressing it again disarms. When the fuse
 * runs out, only the crewed cabin remains, and the windows leave over the following frame.
 */
using System.Linq;
using KSP;
using Xunit;

namespace SyveTo.Tests
{
    public class SelfDestructTests
    {
        /// <summary>
        /// Only cabin has crew, and the core's fuse is 2 seconds.
        /// </summary>
        private const string Drone = "VESSEL\n{\nname = Drone\nactive = True\nPART\n{\nname = core\ntype = CommandPod\n" +
            "RESOURCE\n{\nname = Ore\namount = 1\nmaxAmount = 1\n}\nMODULE\n{\nname = ModuleCleverEngineController\n}\n" +
            "MODULE\n{\nname = ModuleCleverResourceTransfer\nresourceName = Ore\n}\nMODULE\n{\nname = ModuleCleverSelfDestruct\nfuseTime = 2\n}\n" +
            "PART\n{\nname = cabin\ntype = CommandPod\nCrewCapacity = 2\ncrew = 1\n}\n" +
            "PART\n{\nname = engine\ntype = LiquidFuelEngine\nMODULE\n{\nname = ModuleCleverLiquidEngine\n}\n}\n}\n}\n";

        private static string[] Left() { return FlightRunner.Parts.Select(p => p.name).ToArray(); }

        [Fact]
        public void FuseExplodesTheUncrewedPartsAndTheirWindowsLeave()
        {
            FlightRunner.Load(Drone);
            Host.Menu("core", "Toggle Transfer");
            FlightRunner.Frame();
            Assert.NotNull(Host.Rows("Ore Transfer"));
            Assert.NotNull(Host.Rows("Engine Control"));
            Host.Menu("core", "Self Destruct");
            // At 1.9 s nothing has blown yet, and the event now reads as its stop action.
            FlightRunner.Run(1.9);
            Assert.Equal(new[] { "core", "cabin", "engine" }, Left());
            Assert.Equal("Stop Self Destruct", FlightRunner.FindPart("core").Modules["ModuleCleverSelfDestruct"].Events["SelfDestruct"].guiName);

            // Past 2 s only the crewed cabin remains.
            FlightRunner.Run(0.2);
            Assert.Equal(new[] { "cabin" }, Left());
            Assert.Null(RenderingManager.queues[3]);
            // The windows are gone from GUI.windows only after one more frame.
            FlightRunner.Frame();
            Assert.Empty(UnityEngine.GUI.windows);
        }

        [Fact]
        public void PressingAgainBeforeTheFuseRunsOutDisarms()
        {
            FlightRunner.Load(Drone);
            Host.Menu("core", "Self Destruct");
            FlightRunner.Run(1);
            // Disarming at 1 s keeps all parts through a further 3 s, and the menu offers Self
            // Destruct again.
            Host.Menu("core", "Stop Self Destruct");
            FlightRunner.Run(3);
            Assert.Equal(new[] { "core", "cabin", "engine" }, Left());
            Assert.True(FlightRunner.PressMenu(FlightRunner.FindPart("core"), "Self Destruct"));
        }
    }
}
