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
        private const string Rover = "VESSEL\n{\nname = Rover\nposition = 0,0.9,0\nactive = True\nPART\n{\nname = body\ntype = CommandPod\ncrew = 1\nCrewCapacity = 1\n}\n}";

        private static object Make(string ns, string name, params object[] args)
        {
            return Activator.CreateInstance(typeof(SyveTo.LegacyCart.CartWheel).Assembly.GetType("SyveTo." + ns + "." + name), args);
        }

        /// <summary>An anchor at (x, 0, z - 0.5) and a wheel of radius 0.5 hanging 0.5 below (x, 0, z).</summary>
        private static dynamic Wheel(string ns, dynamic list, Transform body, float x, float z, bool motor, bool steer)
        {
            Transform anchor = new GameObject("anchor").transform;
            anchor.parent = body;
            anchor.localPosition = new Vector3(x, 0, z - 0.5f);
            var wheel = new GameObject("wheel");
            wheel.transform.parent = body;
            wheel.transform.localPosition = new Vector3(x, -0.5f, z);
            wheel.AddComponent<MeshFilter>().mesh = new Mesh { vertices = new[] { new Vector3(0.2f, 0.3f, 0.4f), new Vector3(0, -0.1f, 0.2f) } };
            dynamic w = Make(ns, "CartWheel", list, wheel.transform, anchor, null, motor, steer);
            list.Add(w);
            return w;
        }

        /// <summary>Frames of the runner's clock, each with the list's FixedUpdate; gives the last grounded.</summary>
        private static bool Drive(dynamic list, double seconds)
        {
            bool grounded = false;
            for (int i = 0; i < seconds / 0.02 - 0.5; i++)
            {
                FlightRunner.Frame();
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
            dynamic list = Make(ns, "CartWheelList");
            dynamic front = Wheel(ns, list, body, 1, 1.5f, false, true);
            dynamic rear = Wheel(ns, list, body, 1, -1.5f, true, false);
            list.Initialize();
            Assert.Equal(1f, (float)front.SteerCoeff, 4);
            Assert.Equal(-1f, (float)rear.SteerCoeff, 4);
            Assert.True(list.hasMotor && list.canSteer);

            list.CreateWheels(false);
            WheelCollider frontCollider = body.gameObject.GetComponentsInChildren<WheelCollider>()[0];
            Assert.Equal(0.5f, frontCollider.radius, 4);
            bool grounded;
            list.FixedUpdate(100f, 5f, 10f, out grounded);
            WheelCollider rearCollider = body.gameObject.GetComponentsInChildren<WheelCollider>()[1];
            Assert.True(grounded);
            Assert.Equal((10f, 0f, 100f, 5f), (frontCollider.steerAngle, frontCollider.motorTorque, rearCollider.motorTorque, rearCollider.brakeTorque));
            Assert.Equal(0f, rearCollider.steerAngle);

            list.deployed = false;
            Assert.False(Drive(list, 0.2));
            Assert.True(front.intermediate && list.wheelsCreated);
            Assert.False(Drive(list, 0.4) || list.wheelsCreated);
            Assert.Empty(body.gameObject.GetComponentsInChildren<WheelCollider>());

            list.deployed = true;
            Assert.False(Drive(list, 0.1));
            Assert.True(front.intermediate);
            Assert.True(Drive(list, 0.5) && !front.intermediate);

            list.DestroyWheels();
            Assert.Empty(body.gameObject.GetComponentsInChildren<WheelCollider>());
        }
    }
}
