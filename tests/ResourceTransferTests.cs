/*
 * Tests the resource transfer module by loading ships strung along x and driving its window
 * through host clicks. Transfers tick once when started and then once per second: the source gives
 * the full flow of 10, and the target receives 10 × max(20 %, 80 % × (1 − d / 1000)). At 250 m
 * that is 6, at 500 m it is 4, and at 900 m the 8 % is floored to 20 %, which gives 2.
 */
using System;
using System.Linq;
using KSP;
using UnityEngine;
using Xunit;

namespace SyveTo.Tests
{
    /// <summary>ModuleCleverResourceTransfer: flow 10, 80 % at 0 m down to a 20 % floor, range 1000 m.</summary>
    public class ResourceTransferTests
    {
        private static string Ship(string name, float x, double amount, double max, string extra = "", bool active = false, string resource = "Ore")
        {
            // Numbers are formatted with the invariant culture so they are written with a decimal
            // point. The resource argument changes only the module's resourceName; the tank always
            // holds Ore.
            return FormattableString.Invariant($"VESSEL\n{{\nname = {name}\nposition = {x},0,0\nactive = {active}\nPART\n{{\nname = {name}\ntype = CommandPod\n") +
                FormattableString.Invariant($"RESOURCE\n{{\nname = Ore\namount = {amount}\nmaxAmount = {max}\n}}\nMODULE\n{{\nname = ModuleCleverResourceTransfer\n") +
                $"resourceName = {resource}\ntransferRange = 1000\ntransferFlow = 10\ntransferMinEfficency = 20\ntransferMaxEfficency = 80\n{extra}\n}}\n}}\n}}\n";
        }

        private static double Ore(string vessel) { return FlightRunner.FindPart(vessel).Resources["Ore"].amount; }

        /// <summary>Loads the source and the others, opens its window and lists the targets.</summary>
        private static void Open(double amount, string extra, params string[] others)
        {
            // The source sits at the origin with room for 200, and its beam starts 1 above the
            // part.
            FlightRunner.Load(Ship("Source", 0, amount, 200, extra + "\ntransferBeamOffset = 0,1,0", true) + string.Concat(others));
            Host.Menu("Source", "Toggle Transfer");
            FlightRunner.Frame();
            // Area mode has no Choose Target button, so the only step is a wait for the target
            // list to fill.
            if (extra.Contains("areaTransfer")) FlightRunner.Run(1.1);
            else Host.Click("Choose Target");
            FlightRunner.Run(1.1);
        }

        private static void Begin(double amount, string target, float distance, double targetAmount, string extra = "")
        {
            Open(amount, extra, Ship(target, distance, targetAmount, 100));
            Host.Click(target);
            Host.Click("Begin Transfer");
        }

        private static string[] Rows() { return Host.Rows("Ore Transfer"); }

        [Fact]
        public void FocusedTransferToAChosenTarget()
        {
            Open(100, "", Ship("Near", 250, 0, 100), Ship("Far", 1500, 5, 50), Ship("Gas", 100, 0, 100, "", false, "Gas"), Ship("Beyond", 2100, 0, 100));
            Assert.Equal(new[] { "Targets in Range:", "[Near - 250 Meters]", "[Far - 1500 Meters]", "[Cancel]", "[Close]" }, Rows().Skip(6));
            Host.Click("Near");
            Assert.Equal(new[] { "Target: Near", "Target Distance: 250 Meters", "Target Available: 0.00", "Target Capacity: 0.00",
                "Expected Flow: 6.00 / Second", "[Begin Transfer]", "[Change Target]", "[Clear Target]", "[Close]" }, Rows().Skip(6));
            Host.Click("Begin Transfer");
            FlightRunner.Run(2.1);
            // 2.1 s covers three ticks: the source loses 30 and Near gains 18.
            Assert.Equal((70.0, 18.0), (Ore("Source"), Ore("Near")));
            LineRenderer beam = FlightRunner.FindPart("Source").GetComponent<LineRenderer>();
            Assert.True(beam.enabled);
            // The beam runs from the source's offset at y = 1 to the target at x = 250.
            Assert.Equal((1f, 250f), (beam.positions[0].y, beam.positions[1].x));
            Material material = beam.material;
            // The beam keeps the same material from frame to frame.
            FlightRunner.Frame();
            Assert.Same(material, beam.material);

            Host.Click("Stop Transfer");
            FlightRunner.Run(2);
            Assert.Equal((70.0, 18.0), (Ore("Source"), Ore("Near")));
            Assert.False(beam.enabled);
            Assert.Equal(new[] { "Target Available: 18.00", "Target Capacity: 100.00" }, Rows().Skip(8).Take(2));
        }

        [Fact]
        public void WindowButtonsChangeClearAndClose()
        {
            Open(100, "");
            Assert.Contains("No targets available", Rows());
            Host.Click("Cancel");
            Assert.Contains("[Choose Target]", Rows());

            Begin(100, "Near", 250, 0);
            Host.Click("Change Target");
            Assert.Contains("Targets in Range:", Rows());
            FlightRunner.Run(2);
            // Only one tick's 10 has left the source, taken before Change Target was pressed.
            Assert.Equal(90.0, Ore("Source"));
            Host.Click("Near");
            Host.Click("Clear Target");
            Assert.Equal("[Choose Target]", Rows()[6]);
            Host.Click("Close");
            FlightRunner.Frame();
            Assert.Null(Rows());
        }

        [Fact]
        public void OutOfRangeTargetOffersNoTransfer()
        {
            Open(100, "", Ship("Far", 1500, 0, 100));
            Host.Click("Far");
            Assert.Contains("Target out of range.", Rows());
            Assert.DoesNotContain("[Begin Transfer]", Rows());
        }

        [Fact]
        public void EfficiencyFloorAtLongDistance()
        {
            Begin(100, "Near", 900, 0);
            FlightRunner.Run(1.1);
            // Two ticks at the 20 % floor: 20 leaves the source and 4 arrives.
            Assert.Equal((80.0, 4.0), (Ore("Source"), Ore("Near")));
        }

        [Fact]
        public void LastTickFillsOnlyToCapacityAndStops()
        {
            Begin(100, "Near", 250, 98);
            FlightRunner.Run(0.1);
            // The source still gives a full 10, but the target fills only to its capacity of 100,
            // and the transfer stops.
            Assert.Equal((90.0, 100.0), (Ore("Source"), Ore("Near")));
            Assert.Contains("[Begin Transfer]", Rows());
        }

        [Fact]
        public void ShortSourceMovesNothingAndStops()
        {
            Begin(5, "Near", 250, 0);
            FlightRunner.Run(0.1);
            // A source holding less than one tick's flow moves nothing and stops.
            Assert.Equal((5.0, 0.0), (Ore("Source"), Ore("Near")));
            Assert.Contains("[Begin Transfer]", Rows());
        }

        [Fact]
        public void TargetLeavingRangeStopsTheTransferWithOrWithoutTheWindow()
        {
            Begin(100, "Near", 250, 0);
            FlightRunner.Run(0.1);
            FlightRunner.FindVessel("Near").transform.position = new Vector3(1200, 0, 0);
            FlightRunner.Run(2);
            // Once the target is 1200 m out, the single tick taken before the move is all that
            // arrives.
            Assert.Equal((90.0, 6.0), (Ore("Source"), Ore("Near")));
            Assert.Contains("Target out of range.", Rows());

            Begin(100, "Near", 250, 0);
            FlightRunner.Run(0.1);
            // The transfer stops in the same way when another vessel is active and the window is
            // not drawn.
            FlightGlobals.ActiveVessel = FlightRunner.FindVessel("Near");
            FlightRunner.FindVessel("Near").transform.position = new Vector3(1200, 0, 0);
            FlightRunner.Run(2);
            Assert.Equal((90.0, 6.0), (Ore("Source"), Ore("Near")));
        }

        [Fact]
        public void ObstructedTargetShowsAWarningAndStopsTheTransfer()
        {
            Begin(100, "Near", 250, 0, "useLineOfSight = True");
            FlightRunner.Run(0.1);
            Assert.Contains("[Stop Transfer]", Rows());
            // A collider at x = 125 sits on the beam's line from y = 1 and blocks the line of
            // sight after the first tick.
            new GameObject("rock").AddComponent<Collider>().transform.position = new Vector3(125, 0.5f, 0);
            FlightRunner.Run(2);
            Assert.Equal(90.0, Ore("Source"));
            Assert.Equal(new[] { "Warning:", "Target Obstructed", "[Change Target]" }, Rows().Skip(11).Take(3));
        }

        [Fact]
        public void AreaTransferServesEveryVesselInRange()
        {
            Open(100, "areaTransfer = True", Ship("Near", 250, 0, 100), Ship("Mid", 500, 0, 100), Ship("Far", 1500, 0, 100));
            Assert.Equal(new[] { "Transfer Mode: Area", "[Near - 250 Meters]", "[Mid - 500 Meters]", "[Far - 1500 Meters]", "[Begin Transfer]" },
                Rows().Where(r => r.StartsWith("[") || r.Contains("Mode")).Take(5));
            Host.Click("Begin Transfer");
            FlightRunner.Run(0.1);
            // Near gets 6 and Mid gets 4, and the source loses 10 for each. Far is listed but
            // receives nothing because it is beyond range.
            Assert.Equal((80.0, 6.0, 4.0, 0.0), (Ore("Source"), Ore("Near"), Ore("Mid"), Ore("Far")));
        }

        [Fact]
        public void AreaSecondSkippedWhenTheSourceIsShort()
        {
            Open(15, "areaTransfer = True", Ship("Near", 250, 0, 100), Ship("Mid", 500, 0, 100), Ship("Full", 100, 100, 100));
            Host.Click("Begin Transfer");
            FlightRunner.Run(1.1);
            // With only 15 in the source, neither vessel receives anything, yet the transfer stays
            // running.
            Assert.Equal((15.0, 0.0, 0.0), (Ore("Source"), Ore("Near"), Ore("Mid")));
            Assert.Contains("[Stop Transfer]", Rows());
        }

        [Fact]
        public void LongRangeLoadsAPackedTarget()
        {
            // A long-range source unpacks a target that is on rails, both when listing targets and
            // when the transfer begins.
            FlightRunner.Load(Ship("Source", 0, 100, 200, "longRangeTransfer = True", true) + Ship("Near", 250, 0, 100));
            Vessel near = FlightRunner.FindVessel("Near");
            near.GoOnRails();
            Host.Menu("Source", "Toggle Transfer");
            Host.Click("Choose Target");
            FlightRunner.Run(1.1);
            Assert.False(near.packed);
            Host.Click("Near");
            near.GoOnRails();
            Host.Click("Begin Transfer");
            FlightRunner.Run(0.1);
            Assert.False(near.packed);
            Assert.Equal(6.0, Ore("Near"));
        }
    }
}
