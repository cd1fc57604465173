/*
 * Tests the Engine Control window and the engine modules it drives, on the host's sample craft.
 * The window is operated by queueing GUI toggles and slider values that the next runner frame
 * consumes, and its rows are read back as text. Start must run before a test touches the window,
 * because the window is built on the first frame after loading.
 */
using System.Linq;
using KSP;
using UnityEngine;
using Xunit;

namespace SyveTo.Tests
{
    /// <summary>The Engine Control window and the engine modules it drives, on the sample craft.</summary>
    public class EngineGroupTests
    {
        /// <summary>
        /// A null throttle only flips the group's toggle. Otherwise the slider value is queued too,
        /// and one frame lets the window consume both.
        /// </summary>
        private static void Set(string toggle, float? throttle)
        {
            GUI.QueueToggle(toggle);
            if (throttle.HasValue) GUI.QueueSlider(toggle, throttle.Value);
            FlightRunner.Frame();
        }

        private static void Start()
        {
            FlightRunner.Load(Host.SampleCraft());
            FlightRunner.Frame();
        }

        [Fact]
        public void WindowListsAGroupPerNameSetByTheFirstPartMet()
        {
            // In the edited craft, the first part of the air group is active at 30 and the RCS
            // module says 70. The window shows air active at 30, so the group's settings come from
            // the first part met.
            FlightRunner.Load(Host.SampleCraft().Replace("engineGroup = air", "engineGroup = air\nengineActive = True\nengineThrottle = 30")
                .Replace("name = ModuleCleverRCSModule\n                engineGroup = air\n", "name = ModuleCleverRCSModule\n                engineGroup = air\nengineThrottle = 70\n"));
            FlightRunner.Frame();
            Assert.Equal(new[] { "[ ] main", "slider main: 0", "[x] air", "slider air: 30" }, Host.Rows("Engine Control"));
            // The first pass sent the air group's state down to its engines, the RCS part among them.
            Assert.Equal(0.6f, Host.Part<RCSModule>("rcs").thrusterPowers[5], 4);
            // Jet power fits 20 + 80 × throttle: 30 % gives 44 here, and 50 % gives 60 further
            // down.
            Assert.Equal(44f, Host.Part<AtmosphericEngine>("jet").maximumEnginePower, 3);
        }

        [Fact]
        public void LiquidEngineFollowsItsGroup()
        {
            Start();
            var engine = Host.Part<LiquidFuelEngine>("mainEngine");
            Set("main", 50);
            // The base values, seen in the idle-engine test below, are 200 thrust and 300 heat, so
            // 50 % gives exactly half of each.
            Assert.Equal((100f, 0f, 150f), (engine.maxThrust, engine.minThrust, engine.heatProduction));
            Assert.True(engine.findFxGroup("active").active);
            Set("main", null);
            // Switched off, the values drop to 1e-8 rather than to zero.
            Assert.Equal((1e-8f, 0f, 1e-8f), (engine.maxThrust, engine.minThrust, engine.heatProduction));
            // The exhaust effect goes out one frame after the values drop.
            FlightRunner.Frame();
            Assert.False(engine.findFxGroup("active").active);
        }

        [Fact]
        public void AtmosphericEngineAndRcsFollowTheirGroup()
        {
            Start();
            var jet = Host.Part<AtmosphericEngine>("jet");
            var rcs = Host.Part<RCSModule>("rcs");
            Set("air", 50);
            FlightRunner.Frame();
            Assert.Equal((60f, 20f, 25f), (jet.maximumEnginePower, jet.stallThreshold, jet.heatProduction));
            Assert.Equal(new[] { 1f, 1f, 1f, 1f, 1f, 1f }, rcs.thrusterPowers);
            Assert.Equal(0.5f, rcs.fuelConsumption);
            Assert.True(rcs.findFxGroup("rcsGroup3").active);

            Set("air", null);
            FlightRunner.Frame();
            // Off, the jet falls back to its base power of 20, and every RCS thruster is zeroed
            // with no fuel used.
            Assert.Equal((20f, 1e-8f), (jet.maximumEnginePower, jet.heatProduction));
            Assert.Equal(new float[6], rcs.thrusterPowers);
            Assert.Equal(0f, rcs.fuelConsumption);
            Assert.All(Enumerable.Range(0, 6), i => Assert.False(rcs.findFxGroup("rcsGroup" + i).active));
        }

        [Fact]
        public void AnotherGroupsEventKeepsValuesButPutsOutAnIdleEngine()
        {
            Start();
            var engine = Host.Part<LiquidFuelEngine>("mainEngine");
            Assert.True(engine.findFxGroup("active").active);
            // Flipping the air group leaves main's values at their base, yet the main engine's
            // effect goes out because that engine is idle.
            Set("air", null);
            FlightRunner.Frame();
            Assert.Equal((200f, 0f, 300f), (engine.maxThrust, engine.minThrust, engine.heatProduction));
            Assert.False(engine.findFxGroup("active").active);
        }

        [Fact]
        public void WindowOnlyOnTheActiveVessel()
        {
            Start();
            FlightGlobals.ActiveVessel = FlightRunner.FindVessel("Tanker");
            FlightRunner.Frame();
            Assert.Null(Host.Rows("Engine Control"));
        }

        [Fact]
        public void StageChangeRebuildsTheGroups()
        {
            Start();
            // Removing the parts alone leaves the four rows in place; only a stage change rebuilds
            // the groups.
            FlightRunner.FindVessel("Carrier").parts.RemoveAll(p => p.name == "jet" || p.name == "rcs");
            FlightRunner.Frame();
            Assert.Equal(4, Host.Rows("Engine Control").Length);
            Staging.CurrentStage--;
            FlightRunner.Frame();
            Assert.Equal(new[] { "[ ] main", "slider main: 0" }, Host.Rows("Engine Control"));
        }
    }
}
