/*
 * Exercises the plugin end to end. Each test builds a Host, which builds the scene, optionally
 * writes a settings file and runs a callback, then loads the plugin. The test then advances frames
 * with Steps and inspects renderers, transforms, hooks and the captured console log. The
 * assertions check which renderers have forceRenderingOff set, where generated skins sit relative
 * to the game objects they follow, and that disposing the host undoes the plugin's changes. Checks
 * made straight after construction rely on work done during load, while frame-driven behaviour
 * needs explicit Steps calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DordeTix;
using DordeTix.Models;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

/// <summary>One test a job, from the host's start through the plugin.</summary>
public class JobTests
{
    /// <summary>
    /// Adding a second Plugin component must leave the existing runtime instance in place. The
    /// hooked methods must still be the two Update methods, with one postfix each.
    /// </summary>
    [Fact]
    public void LoadHooksExactlyTheTwoUpdateMethodsAndASecondStartDoesNothing()
    {
        using var host = new Host();
        var runtime = ModRuntime.Instance;
        new GameObject("SecondLoader").AddComponent<Plugin>();
        Assert.Same(runtime, ModRuntime.Instance);
        Assert.Equal(new[] { "StartOfRound.Update x1", "VehicleController.Update x1" }, Host.Hooked());
        // A single match in the log shows the second loader did not hook the methods again.
        Assert.Single(Regex.Matches(host.Log, "metodos enganchados=2"));
    }

    [Fact]
    public void MirageSkinHidesTheBodyFromOutsideButNotWheelsCabinPlayersOrItems()
    {
        MeshRenderer passenger = null, toolbox = null;
        // The callback runs before the plugin loads, so the passenger and toolbox are already
        // inside the vehicle when the plugin first scans it.
        using var host = new Host(before: scene =>
        {
            passenger = HostScene.Part<PlayerControllerB>("Passenger", scene.Vehicle.transform, new Vector3(.35f, .8f, 0)).gameObject.AddComponent<MeshRenderer>();
            toolbox = HostScene.Part<GrabbableObject>("Toolbox", scene.Vehicle.transform, new Vector3(0, .8f, -1)).gameObject.AddComponent<MeshRenderer>();
        });
        host.Steps(1);
        var vehicle = host.Scene.Vehicle;
        var skin = Host.Child(vehicle, "Ruta3_Mirage").GetComponentsInChildren<MeshRenderer>(true);
        Assert.NotEmpty(skin);
        Assert.All(skin, r => Assert.False(r.forceRenderingOff));
        // The body meshes, LODs and door panels are hidden in favour of the skin, whose renderers
        // all stay on.
        foreach (var name in new[] { "BodyMesh", "BodyLOD1", "BodyLOD2", "DriverDoorPanel", "PassengerDoorPanel" })
            Assert.True(Host.Child(vehicle, name).GetComponent<MeshRenderer>().forceRenderingOff, name);
        // Wheels, cabin fittings, players and items under the vehicle keep rendering even though
        // they sit inside the hidden body.
        foreach (var renderer in new[] { vehicle.leftWheelMesh, vehicle.rightWheelMesh, vehicle.backLeftWheelMesh, vehicle.backRightWheelMesh, passenger, toolbox,
            Host.Child(vehicle, "SteeringWheel").GetComponent<MeshRenderer>(), Host.Child(vehicle, "DriverSeat").GetComponent<MeshRenderer>() })
            Assert.False(renderer.forceRenderingOff, renderer.name);
        Assert.Contains("MONTAJE OK: Mirage", host.Log);
    }

    [Fact]
    public void MirageDoorsSwingWithTheGameDoorTriggers()
    {
        using var host = new Host();
        var skin = Host.Child(host.Scene.Vehicle, "Ruta3_Mirage");
        Transform driver = Host.Child(skin, "Mirage_LeftDoor"), passenger = Host.Child(skin, "Mirage_RightDoor");
        // Thirty frames at 1/60 s is half a second. By then the driver door's forward has turned
        // 68° about y while the passenger door stays shut. The next half second reverses both, and
        // the passenger door turns -68°.
        host.Scene.Vehicle.driverSideDoor.boolValue = true;
        host.Steps(30);
        Host.Near(Quaternion.Euler(0, 68, 0) * Vector3.forward, driver.localRotation * Vector3.forward);
        Host.Near(Vector3.forward, passenger.localRotation * Vector3.forward);
        host.Scene.Vehicle.driverSideDoor.boolValue = false; host.Scene.Vehicle.passengerSideDoor.boolValue = true;
        host.Steps(30);
        Host.Near(Vector3.forward, driver.localRotation * Vector3.forward);
        Host.Near(Quaternion.Euler(0, -68, 0) * Vector3.forward, passenger.localRotation * Vector3.forward);
    }

    [Fact]
    public void MicrobusShellEnclosesTheInteriorFacingFromTheDoorNodeAndHidesOnlyTheHull()
    {
        // Turning the ship 30° before load keeps the facing check away from the world axes.
        using var host = new Host(before: scene => scene.Ship.rotation = Quaternion.Euler(0, 30, 0));
        var scene = host.Scene; var bus = Host.Root("Ruta3_Microbus"); var interior = (BoxCollider)scene.Round.shipInnerRoomBounds;
        // This is the horizontal direction from the door node to the interior's centre. Once
        // normalised, a dot product with the bus forward above .9999 allows an error of under
        // about 0.8°.
        var towardInterior = interior.bounds.center - scene.Round.shipDoorNode.position; towardInterior.y = 0;
        Assert.True(Vector3.Dot(bus.forward, towardInterior * (1f / (float)Math.Sqrt(towardInterior.sqrMagnitude))) > .9999f);
        // The door node must lie 3.26 times the bus's z scale plus .12 behind the bus origin along
        // its forward, to three decimals.
        Assert.Equal(-(3.26f * bus.localScale.z + .12f), Vector3.Dot(scene.Round.shipDoorNode.position - bus.position, bus.forward), 3);
        var model = Factory.Microbus().SelectMany(p => p.Vertices).ToList();
        Point min = new(model.Min(p => p.X), model.Min(p => p.Y), model.Min(p => p.Z)), max = new(model.Max(p => p.X), model.Max(p => p.Y), model.Max(p => p.Z));
        // Each of the eight corners of the interior box, taken into the bus's local space, must
        // fall inside the bounding box of the microbus model's vertices, so the shell encloses the
        // room.
        foreach (int sx in new[] { -1, 1 }) foreach (int sy in new[] { -1, 1 }) foreach (int sz in new[] { -1, 1 })
        {
            var corner = bus.InverseTransformPoint(interior.transform.TransformPoint(interior.center + Vector3.Scale(interior.size, new Vector3(sx, sy, sz)) * .5f));
            Assert.InRange(corner.x, min.X, max.X); Assert.InRange(corner.y, min.Y, max.Y); Assert.InRange(corner.z, min.Z, max.Z);
        }
        // Only the hull and roof are hidden. The catwalk, player, item and vehicle parts keep
        // rendering, and the catwalk is logged as kept.
        Assert.True(scene.Hull.forceRenderingOff); Assert.True(Host.Child(scene.Ship, "ShipRoof").GetComponent<MeshRenderer>().forceRenderingOff);
        foreach (var renderer in new Renderer[] { scene.Catwalk, scene.PlayerBody.GetComponent<Renderer>(), scene.Item.GetComponent<Renderer>(), scene.Vehicle.leftWheelMesh, Host.Child(scene.Vehicle, "SteeringWheel").GetComponent<Renderer>() })
            Assert.False(renderer.forceRenderingOff, renderer.name);
        Assert.Contains("ACCESO EXTERIOR conservado: Catwalk", host.Log);
    }

    [Fact]
    public void MicrobusFollowsTheShipAndItsRearDoorsSlideWithTheHangarDoors()
    {
        using var host = new Host();
        var bus = Host.Root("Ruta3_Microbus"); var anchor = host.Scene.Round.shipInnerRoomBounds.transform;
        // The bus pose is recorded relative to the interior bounds. After the ship is moved and
        // turned, one frame must restore that same relative pose.
        var pose = (anchor.InverseTransformPoint(bus.position), Quaternion.Inverse(anchor.rotation) * bus.forward);
        host.Scene.Ship.position = new Vector3(5, 2, -3); host.Scene.Ship.rotation = Quaternion.Euler(0, 40, 0);
        host.Steps(1);
        Host.Near(pose.Item1, anchor.InverseTransformPoint(bus.position)); Host.Near(pose.Item2, Quaternion.Inverse(anchor.rotation) * bus.forward);
        Transform left = Host.Child(bus, "RearDoorLeft"), right = Host.Child(bus, "RearDoorRight");
        Host.Near(Vector3.zero, left.localPosition);
        // Opening the hangar doors slides the rear doors from zero to .52 outward on each side
        // within half a second.
        host.Scene.Round.hangarDoorsClosed = false;
        host.Steps(30);
        Host.Near(new Vector3(-.52f, 0, 0), left.localPosition); Host.Near(new Vector3(.52f, 0, 0), right.localPosition);
    }

    [Fact]
    public void EachCameraSeesSkinsOrOriginalsByWhereItIsAndItsChangesAreUndoneAfterwards()
    {
        using var host = new Host();
        var scene = host.Scene;
        var cabin = HostScene.Part<Camera>("CabinCamera", scene.Vehicle.transform, new Vector3(-.35f, 1.4f, 0));
        var ship = HostScene.Part<Camera>("ShipCamera", scene.Ship, new Vector3(0, 1.5f, 0));
        Renderer carSkin = Host.Child(scene.Vehicle, "Ruta3_Mirage").GetComponentsInChildren<Renderer>(true)[0], busSkin = Host.Root("Ruta3_Microbus").GetComponentsInChildren<Renderer>(true)[0];
        // The flags are in the order car skin, car body, bus skin, hull, and true means hidden.
        var watched = new[] { carSkin, scene.Vehicle.mainBodyMesh, busSkin, scene.Hull };
        var seen = new Dictionary<string, bool[]>();
        void Record(Camera camera) => seen[camera.name] = watched.Select(r => r.forceRenderingOff).ToArray();
        void Check()
        {
            // The gameplay camera sees both skins. The cabin camera sees the original car with the
            // microbus, and the ship camera sees the original hull with the Mirage. The last check
            // confirms that once rendering ends, every flag is back to the gameplay state.
            Assert.Equal(new[] { false, true, false, true }, seen["GameplayCamera"]);
            Assert.Equal(new[] { true, false, false, true }, seen["CabinCamera"]);
            Assert.Equal(new[] { false, true, true, false }, seen["ShipCamera"]);
            Assert.Equal(new[] { false, true, false, true }, watched.Select(r => r.forceRenderingOff));
        }
        Action<ScriptableRenderContext, Camera> pipeline = (context, camera) => Record(camera);
        RenderPipelineManager.beginCameraRendering += pipeline;
        try { host.Steps(1); } finally { RenderPipelineManager.beginCameraRendering -= pipeline; }
        Check();
        // Clearing the render pipeline switches the plugin to the legacy onPreCull path, which
        // must give the same results.
        seen.Clear(); GraphicsSettings.currentRenderPipeline = null;
        Camera.CameraCallback legacy = Record;
        Camera.onPreCull += legacy;
        try { host.Steps(1); } finally { Camera.onPreCull -= legacy; }
        Check();
    }

    [Fact]
    public void SceneLoadRescansAtOnceAndAReplacedVehicleGetsANewSkin()
    {
        using var host = new Host();
        host.Steps(1);
        UnityEngine.Object.Destroy(host.Scene.Vehicle.gameObject);
        var replacement = HostScene.AddVehicle(null, new Vector3(30, 0, 0));
        // Loading a scene mounts the replacement's skin before any frame runs, and the next frame
        // hides its body.
        PlayerLoop.LoadScene("Moon");
        Assert.NotNull(Host.Child(replacement, "Ruta3_Mirage"));
        host.Steps(1);
        Assert.True(replacement.mainBodyMesh.forceRenderingOff);
    }

    [Fact]
    public void QuittingRestoresTheOriginalsRemovesTheHooksAndDestroysWhatThePluginMade()
    {
        // The host is not in a using block because Dispose is called explicitly and the state is
        // checked afterwards.
        var host = new Host();
        host.Steps(1);
        var scene = host.Scene;
        var made = Host.Root("Ruta3_Microbus").GetComponentsInChildren<MeshRenderer>(true)[0];
        var (material, mesh) = (made.sharedMaterial, made.GetComponent<MeshFilter>().sharedMesh);
        Assert.True(scene.Vehicle.mainBodyMesh.forceRenderingOff && scene.Hull.forceRenderingOff);
        host.Dispose();
        Assert.False(scene.Vehicle.mainBodyMesh.forceRenderingOff); Assert.False(scene.Hull.forceRenderingOff);
        Assert.Empty(Host.Hooked());
        // Unity's bool conversion is false for destroyed objects, so the generated material and
        // mesh must both be gone.
        Assert.False(material); Assert.False(mesh);
        Assert.Null(ModRuntime.Instance);
    }

    [Fact]
    public void DestroyingThePluginObjectOnlyLogsAndTheRuntimeGoesOnMounting()
    {
        using var host = new Host();
        // Two hundred frames at 1/60 s is about 3.3 s, past the three-second wait for later
        // vehicles. The new vehicle is therefore mounted without the plugin object.
        UnityEngine.Object.Destroy(host.Plugin.gameObject);
        Assert.Contains("permanece activo", host.Log);
        var later = HostScene.AddVehicle(null, new Vector3(30, 0, 0));
        host.Steps(200);
        Assert.NotNull(Host.Child(later, "Ruta3_Mirage"));
    }

    [Fact]
    public void SettingsFileValuesTakeEffect()
    {
        // Turning off the Ruta3 setting skips the microbus and leaves the hull visible, while the
        // Mirage skin is still mounted.
        using var host = new Host("[General]\nRuta3 = false\n");
        host.Steps(1);
        Assert.Null(Host.Root("Ruta3_Microbus"));
        Assert.False(host.Scene.Hull.forceRenderingOff);
        Assert.NotNull(Host.Child(host.Scene.Vehicle, "Ruta3_Mirage"));
    }

    [Fact]
    public void FactoryPartsIndexTheirOwnVerticesUseKnownColoursAndSplitIntoTwoDoors()
    {
        // Every part's triangle list must hold whole triangles that index its own vertices, and
        // every material must have a colour. Entries 1 and 2 of the door split must both contain
        // triangles.
        var doors = Factory.SplitMirageDoors(Factory.Mirage());
        foreach (var part in doors.Concat(new[] { Factory.Mirage(), Factory.Microbus() }).SelectMany(parts => parts))
        {
            Assert.True(part.Triangles.Count % 3 == 0 && part.Triangles.All(t => t >= 0 && t < part.Vertices.Count), part.Name);
            Assert.True(Factory.Colors.ContainsKey(part.Material), part.Material);
        }
        Assert.NotEmpty(doors[1].SelectMany(p => p.Triangles)); Assert.NotEmpty(doors[2].SelectMany(p => p.Triangles));
    }
}
