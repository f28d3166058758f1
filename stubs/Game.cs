// Stand-ins for the game's own types, which are not here: MonoBehaviours holding just the fields
// that the plugin reads, and an empty Update where the plugin hooks one (the game's logic is not
// written). Update is never inlined, so the plugin's Harmony postfix runs wherever it is called.
using System.Runtime.CompilerServices;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public Collider shipInnerRoomBounds;
    public bool hangarDoorsClosed;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
    public Transform shipDoorNode;

    private void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { }
}

public class VehicleController : MonoBehaviour
{
    public Transform FrontLeftWheel, FrontRightWheel, BackLeftWheel, BackRightWheel;
    public MeshRenderer mainBodyMesh, lod1Mesh, lod2Mesh, leftWheelMesh, rightWheelMesh, backLeftWheelMesh, backRightWheelMesh;
    public Transform driverSideDoorTrigger, carHoodAnimator;
    public AnimatedObjectTrigger driverSideDoor, passengerSideDoor;
    public GameObject backDoorContainer, destroyedTruckMesh;
    public bool carDestroyed;

    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { }
}

public class AnimatedObjectTrigger : MonoBehaviour
{
    public bool boolValue;
}

public class GrabbableObject : MonoBehaviour { }

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public Camera gameplayCamera;
    }
}
