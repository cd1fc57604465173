/*
 * Tests the cart classes found under both the LegacyCart and WheeledVehicle namespaces. It creates
 * them by reflection and calls them through dynamic, so one theory body runs once per namespace.
 * The helpers Make, Wheel, Drive and State build instances, hang wheels on a loaded part, step
 * frames and load small vessels through the flight runner. Test parallelization is off for the
 * whole assembly because every test reloads and reads static state: FlightRunner, FlightGlobals,
 * TimeWarp and the GUI queues.
 */
using System;
using System.Linq;
using KSP;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyveTo.Tests
{
    /// <summary>The cart library, in both namespaces where a class stands in both.</summary>
    public class CartTests
    {
        /// <summary>
        /// One active vessel 0.9 up, holding a single crewed command pod named body; the wheel
        /// tests parent their objects to that part.
        /// </summary>
        private const string Rover = "VESSEL\n{\nname = Rover\nposition = 0,0.9,0\nactive = True\nPART\n{\nname = body\ntype = CommandPod\ncrew = 1\nCrewCapacity = 1\n}\n}";

        /// <summary>
        /// Resolves the type by its full name "SyveTo.&lt;ns&gt;.&lt;name&gt;" in the assembly that
        /// holds LegacyCart.CartWheel, so both namespaces must live in that one assembly. An
        /// unknown name makes GetType return null, and CreateInstance then throws instead of the
        /// test quietly passing.
        /// </summary>
        private static object Make(string ns, string name, params object[] args)
        {
            return Activator.CreateInstance(typeof(SyveTo.LegacyCart.CartWheel).Assembly.GetType("SyveTo." + ns + "." + name), args);
        }

        /// <summary>An anchor at (x, 0, z - 0.5) and a wheel of radius 0.5 hanging 0.5 below (x, 0, z).</summary>
        private static dynamic Wheel(string ns, dynamic list, Transform body, float x, float z, bool motor, bool steer)
        {
            // The anchor sits 0.5 behind the wheel along z and level with the body, while the
            // wheel hangs 0.5 below it.
            Transform anchor = new GameObject("anchor").transform;
            anchor.parent = body;
            anchor.localPosition = new Vector3(x, 0, z - 0.5f);
            var wheel = new GameObject("wheel");
            wheel.transform.parent = body;
            wheel.transform.localPosition = new Vector3(x, -0.5f, z);
            // A two-vertex mesh is enough to give the wheel object a MeshFilter with a mesh on it.
            wheel.AddComponent<MeshFilter>().mesh = new Mesh { vertices = new[] { new Vector3(0.2f, 0.3f, 0.4f), new Vector3(0, -0.1f, 0.2f) } };
            // The fourth constructor argument is passed as null in every test here.
            dynamic w = Make(ns, "CartWheel", list, wheel.transform, anchor, null, motor, steer);
            // The helper adds the wheel to the list itself, so callers must not add it again.
            list.Add(w);
            return w;
        }

        /// <summary>Frames of the runner's clock, each with the list's FixedUpdate; gives the last grounded.</summary>
        private static bool Drive(dynamic list, double seconds)
        {
            // The loop runs round(seconds / fixedDeltaTime) times. For 0.2 s over a 0.02 s step
            // the bound is 9.5, which gives exactly 10 frames, whereas a bound of 10.000001 from
            // floating error would give 11.
            bool grounded = false;
            for (int i = 0; i < seconds / TimeWarp.fixedDeltaTime - 0.5; i++)
            {
                FlightRunner.Frame();
                // All three inputs are zero, so only deployment motion changes between frames.
                // grounded is overwritten on every frame, so only the last frame's value is
                // returned.
                list.FixedUpdate(0f, 0f, 0f, out grounded);
            }
            return grounded;
        }

        [Theory]
        [InlineData("LegacyCart")]
        [InlineData("WheeledVehicle")]
        public void WheelsDeployDriveSteerAndRetract(string ns)
        {
            FlightRunner.Load(Rover);
            Transform body = FlightRunner.FindPart("body").transform;
            // The front wheel steers without a motor and the rear wheel has a motor without
            // steering. Both share x = 1 and sit 1.5 ahead of and behind the body.
            dynamic list = Make(ns, "CartWheelList");
            dynamic front = Wheel(ns, list, body, 1, 1.5f, false, true);
            dynamic rear = Wheel(ns, list, body, 1, -1.5f, true, false);
            list.Initialize();
            Assert.Equal(1f, (float)front.SteerCoeff, 4);
            Assert.Equal(-1f, (float)rear.SteerCoeff, 4);
            Assert.True(list.hasMotor && list.canSteer);

            // Colliders are created in the order the wheels were added, so index 0 is the front
            // wheel and index 1 is the rear.
            list.CreateWheels(false);
            WheelCollider frontCollider = body.gameObject.GetComponentsInChildren<WheelCollider>()[0];
            Assert.Equal(0.5f, frontCollider.radius, 4);
            bool grounded;
            // Read against the assertion below, the first argument is motor torque and reaches
            // only the motor wheel, the second is brake torque, and the third is a steer angle
            // that reaches only the steering wheel.
            list.FixedUpdate(100f, 5f, 10f, out grounded);
            WheelCollider rearCollider = body.gameObject.GetComponentsInChildren<WheelCollider>()[1];
            Assert.True(grounded);
            Assert.Equal((10f, 0f, 100f, 5f), (frontCollider.steerAngle, frontCollider.motorTorque, rearCollider.motorTorque, rearCollider.brakeTorque));
            Assert.Equal(0f, rearCollider.steerAngle);

            // Retracting takes more than 0.2 s and less than 0.6 s of frames. Midway the wheel is
            // intermediate and its colliders still exist; at the end they are destroyed and
            // wheelsCreated is false.
            list.deployed = false;
            Assert.False(Drive(list, 0.2));
            Assert.True(front.intermediate && list.wheelsCreated);
            Assert.False(Drive(list, 0.4) || list.wheelsCreated);
            Assert.Empty(body.gameObject.GetComponentsInChildren<WheelCollider>());

            // Deploying again recreates the colliders. After 0.1 s the wheel is still
            // intermediate, and by 0.6 s it has settled and reports grounded.
            list.deployed = true;
            Assert.False(Drive(list, 0.1));
            Assert.True(front.intermediate);
            Assert.True(Drive(list, 0.5) && !front.intermediate);

            // DestroyWheels removes the colliders at once, with no frames needed.
            list.DestroyWheels();
            Assert.Empty(body.gameObject.GetComponentsInChildren<WheelCollider>());
        }

        [Theory]
        [InlineData("LegacyCart")]
        [InlineData("WheeledVehicle")]
        public void LightSwapsShaderAndColourAndNeedsNoRenderer(string ns)
        {
            var lamp = new GameObject("lamp");
            // A KSP/Specular material that carries a _BumpMap is switched to KSP/Bumped Specular
            // as soon as the light is built. The added Light is a spot and starts off.
            var bumped = new Material(Shader.Find("KSP/Specular"));
            bumped.SetTexture("_BumpMap", new Texture());
            lamp.AddComponent<Renderer>().material = bumped;
            dynamic light = Make(ns, "CartLight", lamp.transform);
            Light unityLight = lamp.GetComponent<Light>();
            Assert.Equal(("KSP/Bumped Specular", LightType.Spot, false), (bumped.shader.name, unityLight.type, unityLight.enabled));

            // Turning the light on swaps in Self-Illumin/Specular and copies the colour onto the
            // material; turning it off restores the bumped shader.
            light.color = new Color(1, 0.5f, 0);
            light.enabled = true;
            Assert.Equal(("Self-Illumin/Specular", 0.5f, true), (bumped.shader.name, bumped.color.g, unityLight.enabled));
            light.enabled = false;
            Assert.Equal("KSP/Bumped Specular", bumped.shader.name);

            // A 360 degree angle turns the light into a point light and leaves the previous spot
            // angle of 45 in place. Any smaller angle makes it a spot again.
            light.spotAngle = 45f;
            light.spotAngle = 360f;
            Assert.Equal((LightType.Point, 45f), (unityLight.type, unityLight.spotAngle));
            light.spotAngle = 60f;
            Assert.Equal((LightType.Spot, 60f), (unityLight.type, unityLight.spotAngle));

            // A material with no bump map goes to KSP/Specular.
            var plain = new GameObject("plain");
            plain.AddComponent<Renderer>().material = new Material(Shader.Find("Diffuse"));
            Make(ns, "CartLight", plain.transform);
            Assert.Equal("KSP/Specular", plain.GetComponent<Renderer>().material.shader.name);

            // An object without a Renderer still gets a working Light.
            var bare = new GameObject("bare");
            ((dynamic)Make(ns, "CartLight", bare.transform)).enabled = true;
            Assert.True(bare.GetComponent<Light>().enabled);
        }

        private static dynamic State(string ns, string body, bool active = true)
        {
            // bool.ToString writes True or False, which is the form these config strings use. The
            // body text is spliced in before the pod's closing brace, so any PART it contains
            // becomes a child of body.
            FlightRunner.Load("VESSEL\n{\nname = Rover\nactive = " + active + "\nPART\n{\nname = body\ntype = CommandPod\nmass = 1\n" + body + "\n}\n}\n");
            dynamic state = Make(ns, "CartVesselState");
            state.Update(FlightRunner.FindPart("body"));
            return state;
        }

        /// <summary>
        /// The block is left open: callers append inRadioContact and the closing brace, and
        /// optionally further parts.
        /// </summary>
        private const string RemotePod = "PART\n{\nname = rc\ntype = RemotePod\nmass = 0.5\nlocalControl = False\ncontrolDelay = 1.5\n";

        [Theory]
        [InlineData("LegacyCart")]
        [InlineData("WheeledVehicle")]
        public void VesselStateFromCrewPodAndRemoteControl(string ns)
        {
            // The mass of 1.25 is the pod's 1 plus the wheel part's 0.25.
            dynamic state = State(ns, "crew = 1\nCrewCapacity = 2\nPART\n{\nname = wheel\nmass = 0.25\n}");
            Assert.Equal((true, 1.25f, ""), ((bool)state.controllable, (float)state.mass, (string)state.menuHint));
            Assert.Equal("No crew", (string)State(ns, "CrewCapacity = 1").menuHint);
            Assert.Equal("It's not an active vessel", (string)State(ns, "crew = 1\nCrewCapacity = 1", false).menuHint);

            // With radio contact the remote pod gives control, and the hint reports its
            // controlDelay of 1.5 s.
            state = State(ns, RemotePod + "inRadioContact = True\n}");
            Assert.Equal((true, true, "RC delay 1.5s"), ((bool)state.controllable, (bool)state.onRemoteControl, (string)state.menuHint));
            state = State(ns, RemotePod + "inRadioContact = False\n}");
            Assert.Equal((false, "Out of RC"), ((bool)state.controllable, (string)state.menuHint));
            // A MuMechJebPart gives control while the remote pod is out of contact, and the vessel
            // then counts as not on remote control.
            state = State(ns, RemotePod + "inRadioContact = False\n}\nPART\n{\nname = pilot\ntype = MuMechJebPart\n}");
            Assert.Equal((true, false, ""), ((bool)state.controllable, (bool)state.onRemoteControl, (string)state.menuHint));

            // A null part resets the state to uncontrollable with zero mass.
            state.Update(null);
            Assert.Equal((false, 0f), ((bool)state.controllable, (float)state.mass));
        }

        [Theory]
        [InlineData("LegacyCart")]
        [InlineData("WheeledVehicle")]
        public void ControlQueueReleasesStatesOlderThanTheDelay(string ns)
        {
            Type stateType = typeof(SyveTo.LegacyCart.CartWheel).Assembly.GetType("SyveTo." + ns + ".CartControlState");
            // Builds a CartControlList whose states carry the given times, written through the
            // public time field.
            dynamic States(params double[] times)
            {
                dynamic list = Make(ns, "CartControlList");
                foreach (double t in times)
                {
                    object s = Activator.CreateInstance(stateType);
                    stateType.GetField("time").SetValue(s, t);
                    list.Add((dynamic)s);
                }
                return list;
            }
            dynamic queue = Make(ns, "CartControlQueue");
            // The newest time is 4, so a 2.5 s delay releases only states at or before 1.5, which
            // are 0 and 1. The next call brings 7, which releases 2 and 4, so the queue keeps
            // unreleased states from one call to the next.
            Assert.Equal(new[] { 0.0, 1.0 }, ((System.Collections.IEnumerable)queue.Delay(States(0, 1, 2, 4), 2.5)).Cast<dynamic>().Select(s => (double)s.time));
            Assert.Equal(new[] { 2.0, 4.0 }, ((System.Collections.IEnumerable)queue.Delay(States(7), 2.5)).Cast<dynamic>().Select(s => (double)s.time));
            // An empty list releases nothing, even with zero delay.
            Assert.Empty(queue.Delay(States(), 0.0));
        }

        [Theory]
        [InlineData("LegacyCart")]
        [InlineData("WheeledVehicle")]
        public void SmoothControlRampsAndJumps(string ns)
        {
            FlightRunner.Load(Rover);
            // The constructor argument acts as a rate of 5 per second. After 0.2 s the current
            // value has moved 1 toward the target, and the value getter reports that current value
            // rather than the target.
            dynamic control = Make(ns, "SmoothControl", 5f);
            control.value = 2f;
            FlightRunner.Run(0.2);
            Assert.Equal(1f, (float)control.currentValue, 3);
            Assert.Equal(1f, (float)control.value, 3);
            // By 0.6 s in total the value has reached 2 and stops there instead of overshooting.
            FlightRunner.Run(0.4);
            Assert.Equal(2f, (float)control.value);
            control.value = 0f;
            // The ramp runs at the same rate downward: 0.1 s takes 2 down to 1.5.
            FlightRunner.Run(0.1);
            Assert.Equal(1.5f, (float)control.value, 3);
            // Writing currentValue jumps to the new value straight away, with no ramp.
            control.currentValue = 3f;
            Assert.Equal(3f, (float)control.value);
        }

        [Fact]
        public void ConfigColourConvertsBothWays()
        {
            // Going from a Vector3 to a colour sets alpha to 1, and going back drops alpha.
            Color c = SyveTo.LegacyCart.CFGColor.Color(new Vector3(0.1f, 0.2f, 0.3f));
            Assert.Equal((0.1f, 0.2f, 0.3f, 1f), (c.r, c.g, c.b, c.a));
            Assert.Equal(new Vector3(0.5f, 0.25f, 0), SyveTo.LegacyCart.CFGColor.Vector3(new Color(0.5f, 0.25f, 0, 0.5f)));
        }

        [Fact]
        public void KrakensbaneOffsetPacksOtherVesselsAndShiftsTheRestInEachFlight()
        {
            // The offset moves the active, unpacked Rover from 0 to 10. Other stays at 100 but is
            // packed, and Parked, already on rails, stays at 200.
            FlightRunner.Load(Rover + "VESSEL\n{\nname = Other\nposition = 100,0,0\n}\nVESSEL\n{\nname = Parked\nposition = 200,0,0\n}\n");
            FlightRunner.FindVessel("Parked").GoOnRails();
            SyveTo.Core.KrakensbaneUtils.setOffset(new Vector3(10, 0, 0));
            Assert.Equal(new[] { 10f, 100f, 200f }, FlightGlobals.Vessels.Select(v => v.transform.position.x));
            Assert.True(FlightRunner.FindVessel("Other").packed);
            Assert.False(FlightRunner.FindVessel("Rover").packed);

            // After a fresh load the offset is applied again, so it acts in every flight and not
            // only the first.
            FlightRunner.Load(Rover);
            SyveTo.Core.KrakensbaneUtils.setOffset(new Vector3(10, 0, 0));
            Assert.Equal(10f, FlightRunner.FindVessel("Rover").transform.position.x);
        }
    }
}
