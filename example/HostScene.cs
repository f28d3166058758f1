/*
 * Builds a small scene of game objects wired like the game's, then adds the plugin to it the way
 * the loader would. Build makes the HangarShip root, its hull, roof and catwalk meshes, an
 * interior box, a player with a gameplay camera, a flashlight item, a StartOfRound and a vehicle
 * from AddVehicle. Each piece comes from Part, which hangs a new child object off a parent through
 * Node. Load then sets the settings folder and a render pipeline before it adds the Plugin
 * component, because that component is built and woken inside AddComponent.
 */
using BepInEx;
using DordeTix;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// The host's part, for the example and the tests: a small scene shaped like the game's (a ship
/// named HangarShip with its round, a local player and one vehicle), and the plugin loaded as the
/// loader does.
/// </summary>
public sealed class HostScene
{
    public Transform Ship, PlayerBody, Item;
    public StartOfRound Round;
    public Camera Camera;
    public VehicleController Vehicle;
    public MeshRenderer Hull, Catwalk;

    public static HostScene Build()
    {
        var scene = new HostScene();
        scene.Ship = new GameObject("HangarShip").transform;
        // Only the hull gets a MeshFilter. Its mesh has a name but starts with empty vertex and
        // triangle arrays.
        scene.Hull = Part<MeshRenderer>("ShipHull", scene.Ship, new Vector3(0, 1.5f, 0)); scene.Hull.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "HullPlates" };
        // The roof sits at y 3.1, just above the top of the interior box at y 3.
        Part<MeshRenderer>("ShipRoof", scene.Ship, new Vector3(0, 3.1f, 0));
        // At x 3.5 the catwalk lies outside the interior box, which reaches only to x 3.
        scene.Catwalk = Part<MeshRenderer>("Catwalk", scene.Ship, new Vector3(3.5f, 0, 0));
        // The ship is at the origin, so center (0, 1.5, 0) and size (6, 3, 12) make the box span x
        // -3 to 3, y 0 to 3 and z -6 to 6.
        var interior = Part<BoxCollider>("ShipInnerRoom", scene.Ship, Vector3.zero); interior.center = new Vector3(0, 1.5f, 0); interior.size = new Vector3(6, 3, 12);
        // At z -15 the player stands well outside the ship's box.
        var player = Part<PlayerControllerB>("Player", scene.Ship, new Vector3(0, 0, -15));
        scene.PlayerBody = Part<SkinnedMeshRenderer>("PlayerBody", player.transform, Vector3.zero).transform;
        // The camera ends up at world (0, 1.6, -15), which is also outside the box.
        scene.Camera = player.gameplayCamera = Part<Camera>("GameplayCamera", player.transform, new Vector3(0, 1.6f, 0));
        // The flashlight at (1, 0.5, 2) is inside the box. It carries its own MeshRenderer on the
        // same object.
        scene.Item = Part<GrabbableObject>("Flashlight", scene.Ship, new Vector3(1, .5f, 2)).transform; scene.Item.gameObject.AddComponent<MeshRenderer>();
        scene.Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        // The door node at z -6.2 lies just past the box's -6 end. The doors start closed, and
        // Program opens them later by clearing hangarDoorsClosed.
        scene.Round.shipInnerRoomBounds = interior; scene.Round.shipDoorNode = Node("ShipDoorNode", scene.Ship, new Vector3(0, 1, -6.2f)); scene.Round.localPlayerController = player; scene.Round.hangarDoorsClosed = true;
        // At x 10 the vehicle stands outside the interior box.
        scene.Vehicle = AddVehicle(scene.Ship, new Vector3(10, 0, 0));
        return scene;
    }

    /// <summary>A vehicle with four wheels (track 1.9, wheelbase 3), body, LOD and wheel meshes, both doors with their triggers, and cabin details.</summary>
    public static VehicleController AddVehicle(Transform parent, Vector3 position)
    {
        var vehicle = Part<VehicleController>("Vehicle", parent, position);
        vehicle.mainBodyMesh = Part<MeshRenderer>("BodyMesh", vehicle.transform, new Vector3(0, 1, 0));
        vehicle.lod1Mesh = Part<MeshRenderer>("BodyLOD1", vehicle.transform, new Vector3(0, 1, 0));
        vehicle.lod2Mesh = Part<MeshRenderer>("BodyLOD2", vehicle.transform, new Vector3(0, 1, 0));
        // Each wheel Transform field is the same object as its wheel mesh's transform, so moving
        // one moves the other.
        vehicle.leftWheelMesh = Part<MeshRenderer>("FrontLeftWheel", vehicle.transform, new Vector3(-.95f, .4f, 1.5f)); vehicle.FrontLeftWheel = vehicle.leftWheelMesh.transform;
        vehicle.rightWheelMesh = Part<MeshRenderer>("FrontRightWheel", vehicle.transform, new Vector3(.95f, .4f, 1.5f)); vehicle.FrontRightWheel = vehicle.rightWheelMesh.transform;
        vehicle.backLeftWheelMesh = Part<MeshRenderer>("BackLeftWheel", vehicle.transform, new Vector3(-.95f, .4f, -1.5f)); vehicle.BackLeftWheel = vehicle.backLeftWheelMesh.transform;
        vehicle.backRightWheelMesh = Part<MeshRenderer>("BackRightWheel", vehicle.transform, new Vector3(.95f, .4f, -1.5f)); vehicle.BackRightWheel = vehicle.backRightWheelMesh.transform;
        // The driver side is -x: the door sits at x -0.9, and the steering wheel and seat at x
        // -0.35.
        vehicle.driverSideDoor = Part<AnimatedObjectTrigger>("DriverDoor", vehicle.transform, new Vector3(-.9f, 1, .2f));
        Part<MeshRenderer>("DriverDoorPanel", vehicle.driverSideDoor.transform, Vector3.zero);
        // Only the driver door gets a trigger node. carHoodAnimator, backDoorContainer and
        // destroyedTruckMesh stay null.
        vehicle.driverSideDoorTrigger = Node("DriverDoorTrigger", vehicle.driverSideDoor.transform, Vector3.zero);
        vehicle.passengerSideDoor = Part<AnimatedObjectTrigger>("PassengerDoor", vehicle.transform, new Vector3(.9f, 1, .2f));
        Part<MeshRenderer>("PassengerDoorPanel", vehicle.passengerSideDoor.transform, Vector3.zero);
        Part<MeshRenderer>("SteeringWheel", vehicle.transform, new Vector3(-.35f, 1.3f, .6f));
        Part<MeshRenderer>("DriverSeat", vehicle.transform, new Vector3(-.35f, .8f, 0));
        return vehicle;
    }

    /// <summary>A child game object at a local position.</summary>
    public static Transform Node(string name, Transform parent, Vector3 position)
    {
        // Passing false makes SetParent skip restoring the old world pose. localPosition is set
        // afterward, so the given position is relative to the parent.
        var node = new GameObject(name).transform; node.SetParent(parent, false); node.localPosition = position;
        return node;
    }

    public static T Part<T>(string name, Transform parent, Vector3 position) where T : Component, new() => Node(name, parent, position).gameObject.AddComponent<T>();

    /// <summary>As the loader does: the plugin's settings folder, then a game object given the Plugin component. The game renders through a pipeline.</summary>
    public static Plugin Load(string configFolder)
    {
        // This has to come first: the plugin's base constructor runs inside AddComponent and opens
        // its GUID.cfg under Paths.ConfigPath.
        Paths.ConfigPath = configFolder;
        // With a pipeline asset set, each camera render raises RenderPipelineManager's begin and
        // end events instead of onPreCull and onPostRender.
        GraphicsSettings.currentRenderPipeline = new RenderPipelineAsset();
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }
}
