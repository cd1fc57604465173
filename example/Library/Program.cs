// The cart library on the host stand-in (stubs/): one cart built on a part of a loaded vessel
// with the WheeledVehicle classes, run on the runner's clock, printing what each class gives.
using System;
using KSP;
using SyveTo.Core;
using SyveTo.WheeledVehicle;
using UnityEngine;

/// <summary>
/// Loads a rover with one crewed body part and an empty vessel 300 m away, hangs a four-wheel cart
/// on that part and plays it through deploy, drive and retract phases, then tries a cart light, the
/// vessel state, a delayed control queue, a smoothed control and KrakensbaneUtils.setOffset,
/// printing what each gives. The wheel phases call the static wheel list's FixedUpdate once after
/// each runner frame. Every step shares the loaded flight, the runner clock and that list, so the
/// steps depend on their order.
/// </summary>
public static class Program
{
    /// <summary>
    /// The rover's body sits at world y 0.9, so each wheel object placed 0.5 below it is centred at
    /// y 0.4.
    /// </summary>
    private const string Craft = @"
VESSEL
{
    name = Rover
    position = 0,0.9,0
    active = True
    PART
    {
        name = body
        type = CommandPod
        mass = 1.5
        CrewCapacity = 1
        crew = 1
    }
}
VESSEL
{
    name = Lander
    position = 300,0,0
}";

    /// <summary>
    /// Static so that Drive feeds the same four wheels that Main builds.
    /// </summary>
    private static CartWheelList wheels = new CartWheelList();

    public static void Main()
    {
        FlightRunner.Load(Craft);
        Transform body = FlightRunner.FindPart("body").transform;

        // Four wheels of radius 0.5 hanging 0.5 below their anchors; the front pair steers, the
        // rear pair drives. Each anchor starts 0.5 behind its wheel, where it is retracted.
        foreach (float z in new[] { 1.5f, -1.5f })
        {
            foreach (float x in new[] { -1f, 1f })
            {
                Transform anchor = new GameObject("anchor").transform;
                anchor.parent = body;
                anchor.localPosition = new Vector3(x, 0, z - 0.5f);
                var wheel = new GameObject("wheel");
                wheel.transform.parent = body;
                wheel.transform.localPosition = new Vector3(x, -0.5f, z);
                wheel.AddComponent<MeshFilter>().mesh = new Mesh { vertices = new[] { new Vector3(0, 0.5f, 0), new Vector3(0, 0, -0.5f) } };
                wheels.Add(new CartWheel(wheels, wheel.transform, anchor, null, z < 0, z > 0));
            }
        }
        // Called once, after all four wheels are added and before their SteerCoeff values are
        // read.
        wheels.Initialize();
        Console.WriteLine("steer coefficients: " + string.Join(" ", wheels.ConvertAll(w => w.SteerCoeff)));
        wheels.CreateWheels(true);
        Drive("deploying", 0, 0, 0.2);
        Drive("deployed", 0, 0, 0.5);
        Drive("driving and steering", 50, 15, 0.1);
        // GetComponentsInChildren walks the body, then its children depth-first in the order they
        // were parented, so with one collider per wheel, index 0 is the first front wheel and
        // index 2 the first rear wheel.
        WheelCollider front = body.gameObject.GetComponentsInChildren<WheelCollider>()[0];
        WheelCollider rear = body.gameObject.GetComponentsInChildren<WheelCollider>()[2];
        Console.WriteLine("front: steer " + front.steerAngle + ", motor " + front.motorTorque + "; rear: steer " + rear.steerAngle + ", motor " + rear.motorTorque);
        // Retraction starts by clearing deployed; the next two Drive calls then play frames with
        // it cleared.
        wheels.deployed = false;
        Drive("retracting", 0, 0, 0.2);
        Drive("retracted", 0, 0, 0.5);

        var lamp = new GameObject("lamp");
        lamp.transform.parent = body;
        lamp.AddComponent<Renderer>().material = new Material(Shader.Find("Diffuse"));
        var light = new CartLight(lamp.transform);
        light.color = SyveTo.LegacyCart.CFGColor.Color(new Vector3(1, 0.8f, 0.6f));
        light.spotAngle = 40;
        light.enabled = true;
        Console.WriteLine("light on: shader " + lamp.GetComponent<Renderer>().material.shader.name + ", colour " + lamp.GetComponent<Renderer>().material.color);
        light.enabled = false;
        Console.WriteLine("light off: shader " + lamp.GetComponent<Renderer>().material.shader.name);

        var state = new CartVesselState();
        state.Update(FlightRunner.FindPart("body"));
        Console.WriteLine("vessel state: controllable " + state.controllable + ", mass " + state.mass + ", hint '" + state.menuHint + "'");

        var queue = new CartControlQueue();
        foreach (double time in new[] { 0.0, 0.5, 1.0, 1.5, 2.0 })
        {
            CartControlList released = queue.Delay(new CartControlList(new CartControlState { time = time, brake = time > 1 }), 1.0);
            Console.WriteLine("control at " + time + "s, delayed by 1s: " + string.Join(" ", released.ConvertAll(s => s.time + "s")));
        }

        var throttle = new SmoothControl(2);
        throttle.value = 1;
        // The runner's clock moves only inside Run, so the two reads come 0.2 s and 0.7 s of
        // runner time after the target is set.
        FlightRunner.Run(0.2);
        Console.Write("ramp to 1 at 2/s: " + throttle.value.ToString("0.##") + " after 0.2s,");
        FlightRunner.Run(0.5);
        Console.WriteLine(" then " + throttle.value + " after 0.7s");

        KrakensbaneUtils.setOffset(new Vector3(0, 0, 5));
        foreach (Vessel v in FlightGlobals.Vessels)
            Console.WriteLine("after the offset: " + v.vesselName + " at " + v.transform.position + (v.packed ? ", on rails" : ""));
    }

    private static void Drive(string what, float motor, float steer, double seconds)
    {
        bool grounded = false;
        // Plays a whole number of runner frames (seconds divided by the fixed step, rounded) and
        // calls the wheels after each one; grounded holds what the last call reported, and stays
        // false when the count rounds to zero.
        for (int i = 0; i < Math.Round(seconds / TimeWarp.fixedDeltaTime); i++)
        {
            FlightRunner.Frame();
            wheels.FixedUpdate(motor, 0, steer, out grounded);
        }
        Console.WriteLine(what + ": colliders " + (wheels.wheelsCreated ? "on" : "off") + ", grounded " + grounded);
    }
}
