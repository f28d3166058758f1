/*
 * Replaces how the game's vehicles and the ship look from outside by building procedural skin
 * meshes and hiding the original hull renderers, while keeping wheels, colliders and mechanics.
 * Start creates one instance, whose Initialize builds a material palette, patches two Update
 * methods and subscribes to scene and camera callbacks. Scan, called from those patched updates,
 * mounts a Mirage skin on each unmounted VehicleController and a microbus skin around the ship's
 * inner room bounds. Each mount is a VisualMount pairing its skin renderers with the original
 * renderers it hides. Camera callbacks swap the two sets per camera, so skins are hidden and
 * originals restored when the camera is inside.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using BepInEx; using BepInEx.Configuration; using BepInEx.Logging; using HarmonyLib; using UnityEngine; using UnityEngine.Rendering; using UnityEngine.SceneManagement;
using DordeTix.Models;

namespace DordeTix;

internal sealed class ModRuntime
{
    private readonly ConfigFile Config; private readonly ManualLogSource Logger;
    /// <summary>
    /// Config entries are bound in Initialize, so every method that reads them must run after it.
    /// </summary>
    private ConfigEntry<bool> mirage,bus,hideBody; private ConfigEntry<Vector3> carOffset,carScale,busOffset,busSize; private ConfigEntry<float> carYaw,busYaw;
    private float nextScan; private bool cameraReported;
    /// <summary>
    /// roundHookReported is static, so the round hook is logged once per process even if the
    /// runtime is rebuilt.
    /// </summary>
    internal static ModRuntime Instance; private Harmony hooks; private bool tickReported; private static bool roundHookReported;
    /// <summary>
    /// roots holds every GameObject made by Root, for mesh cleanup and Shutdown. originals maps
    /// each hidden renderer to its forceRenderingOff value from before any mount touched it, shared
    /// by all mounts. mounted holds the vehicle transforms and the ship anchor that already have a
    /// skin.
    /// </summary>
    private readonly List<GameObject> roots=new(); private readonly Dictionary<Renderer,bool> originals=new(); private readonly List<Material> materials=new(); private readonly List<Mesh> meshes=new(); private readonly Dictionary<string,Material> palette=new(); private readonly HashSet<Transform> mounted=new();
    /// <summary>
    /// The getter and setter passed to CameraVisibility skip destroyed renderers, reading them as
    /// not forced off. doorFrame records the last frame in which doors were animated.
    /// </summary>
    private readonly List<VisualMount> visuals=new(); private readonly CameraVisibility<Renderer> cameraVisibility=new(r=>r&&r.forceRenderingOff,(r,value)=>{if(r)r.forceRenderingOff=value;}); private readonly List<DoorMotion> doors=new(); private int doorFrame=-1;

    /// <summary>
    /// Side is -1 or 1. Open runs from 0 (closed) to 1 (fully open). Trigger is set only for car
    /// doors, and Closed is the rest position used only for sliding bus doors.
    /// </summary>
    private sealed class DoorMotion{public Transform Pivot;public AnimatedObjectTrigger Trigger;public int Side;public bool Bus;public float Open;public Vector3 Closed;}
    private ModRuntime(ConfigFile config,ManualLogSource logger){Config=config;Logger=logger;}

    internal static void Start(ConfigFile config,ManualLogSource logger)
    {
        // A second call is ignored while an instance exists. Instance is set before Initialize so
        // the patched postfixes can reach it.
        if(Instance!=null) return; var runtimeInstance=new ModRuntime(config,logger);Instance=runtimeInstance;
        // If Initialize fails, Shutdown undoes the hooks and subscriptions made so far, clears
        // Instance, and the exception is rethrown.
        try{runtimeInstance.Initialize();}catch{runtimeInstance.Shutdown();throw;}
    }

    private void Initialize()
    {
        mirage=Config.Bind("General","Mirage",true,"Carroceria experimental del Mirage."); bus=Config.Bind("General","Ruta3",true,"Carroceria exterior experimental; requiere ajustar posicion en juego.");
        hideBody=Config.Bind("Mirage","OcultarCarroceriaOriginal",true,"Oculta las mallas originales desde fuera; conserva ruedas, colliders y mecanicas. Restaura el interior por camara.");
        carOffset=Config.Bind("Mirage","Posicion",new Vector3(0f,0f,0f));carScale=Config.Bind("Mirage","Escala",Vector3.one);carYaw=Config.Bind("Mirage","GiroY",0f);
        busOffset=Config.Bind("Ruta3","PosicionRespectoAlCentroInterior",new Vector3(0f,0f,0f)); busSize=Config.Bind("Ruta3","Tamano",new Vector3(5.5f,4.2f,11f),"Grande para envolver el interior original. X ancho, Y alto, Z largo."); busYaw=Config.Bind("Ruta3","GiroY",0f);

        // Each palette key gets one material; colors that do not parse are skipped, and a part
        // using such a key later throws in Geometry. Cyan and pink glow. Metallic is .82 for
        // chrome, .16 for aqua and 0 otherwise. Smoothness is .75 chrome, .83 glass or lens, .58
        // aqua, .5 white and .3 otherwise.
        foreach(var pair in Factory.Colors) if(ColorUtility.TryParseHtmlString(pair.Value,out Color color)){var material=Mat(color,pair.Key=="cyan"||pair.Key=="pink");if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",pair.Key=="chrome"?.82f:pair.Key=="aqua"?.16f:0);if(material.HasProperty("_Smoothness"))material.SetFloat("_Smoothness",pair.Key=="chrome"?.75f:pair.Key=="glass"||pair.Key=="lens"?.83f:pair.Key=="aqua"?.58f:pair.Key=="white"?.5f:.3f);palette.Add(pair.Key,material);}
        // Both postfixes are applied by explicit Patch calls. If the count of patched methods is
        // not 2, the thrown exception makes Start roll everything back.
        hooks=new Harmony("sv.melretro.dordetix");hooks.Patch(AccessTools.Method(typeof(StartOfRound),"Update"),postfix:new HarmonyMethod(typeof(RoundTick),nameof(RoundTick.Postfix)));hooks.Patch(AccessTools.Method(typeof(VehicleController),"Update"),postfix:new HarmonyMethod(typeof(VehicleTick),nameof(VehicleTick.Postfix)));var installed=hooks.GetPatchedMethods().Count();Logger.LogInfo("ALRETIA 0.6.4: metodos enganchados="+installed+"; sin rotulos; visibilidad por camara");if(installed!=2)throw new InvalidOperationException("Se esperaban 2 enganches; instalados="+installed);
        // The SRP callbacks and the legacy Camera callbacks are both subscribed, and the legacy
        // ones act only without a render pipeline asset. The closing Scan mounts skins already
        // present.
        SceneManager.sceneLoaded+=SceneLoaded;Application.quitting+=Shutdown;RenderPipelineManager.beginCameraRendering+=BeforeCamera;RenderPipelineManager.endCameraRendering+=AfterCamera;Camera.onPreCull+=BeforeLegacy;Camera.onPostRender+=AfterLegacy;Scan();
    }

    /// <summary>
    /// Resetting nextScan lets the Scan right after a scene load run without waiting out the 3
    /// second throttle.
    /// </summary>
    private void SceneLoaded(Scene scene,LoadSceneMode mode){Logger.LogInfo("Escena cargada: "+scene.name+"; runtime Ruta3 activo");nextScan=0;Scan();}
    /// <summary>
    /// Shaders are tried in the order HDRP/Lit, Standard, Unlit/Color. Base color is set both
    /// through color and _BaseColor. Glow sets emission at 3x for _EmissionColor and 8x for
    /// _EmissiveColor. Every material is tracked so Shutdown can destroy it.
    /// </summary>
    private Material Mat(Color color,bool glow=false){var shader=Shader.Find("HDRP/Lit")??Shader.Find("Standard")??Shader.Find("Unlit/Color");if(!shader)throw new InvalidOperationException("No se encontro shader compatible.");var material=new Material(shader);material.color=color;if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",color);if(glow){material.EnableKeyword("_EMISSION");if(material.HasProperty("_EmissionColor"))material.SetColor("_EmissionColor",color*3f);if(material.HasProperty("_EmissiveColor"))material.SetColor("_EmissiveColor",color*8f);}materials.Add(material);return material;}

    internal void Scan()
    {
        // Scan runs at most once every 3 real-time seconds. After a failure the catch pushes the
        // next run 30 seconds away.
        if(Time.realtimeSinceStartup<nextScan)return;nextScan=Time.realtimeSinceStartup+3f;
        if(!tickReported){tickReported=true;Logger.LogInfo("Rutina de montaje activa. Mirage="+mirage.Value+"; Ruta3="+bus.Value);}
        try
        {
            // Destroyed transforms are dropped, so a respawned vehicle or ship gets a new skin.
            // Meshes, roots and stored originals of skins that are gone (destroyed with their vehicle, or
            // a failed build) are released too, so memory does not grow with each mount.
            mounted.RemoveWhere(t=>!t);roots.RemoveAll(r=>!r);foreach(var r in originals.Keys.Where(r=>!r).ToList())originals.Remove(r);
            // The set of meshes still used by live roots is built before any new mount, so a mesh
            // created by a mount in this Scan is never destroyed in the same pass.
            var used=new HashSet<Mesh>(roots.SelectMany(r=>r.transform.GetComponentsInChildren<MeshFilter>(true)).Select(f=>f.sharedMesh));meshes.RemoveAll(m=>{if(used.Contains(m))return false;if(m)UnityEngine.Object.Destroy(m);return true;});
            if(mirage.Value) foreach(var vehicle in UnityEngine.Object.FindObjectsOfType<VehicleController>()) if(!mounted.Contains(vehicle.transform)) MakeMirage(vehicle);
            var round=StartOfRound.Instance;if(bus.Value&&round&&round.shipInnerRoomBounds&&!mounted.Contains(round.shipInnerRoomBounds.transform))MakeBus(round.shipInnerRoomBounds.transform,round.shipInnerRoomBounds);
        }
        catch(Exception exception){Logger.LogError("Fallo de montaje: "+exception);nextScan=Time.realtimeSinceStartup+30f;}
    }

    /// <summary>
    /// With worldPositionStays false the new object starts at the parent's origin. A null parent
    /// leaves it at scene root.
    /// </summary>
    private Transform Root(string name,Transform parent){var obj=new GameObject(name);roots.Add(obj);obj.transform.SetParent(parent,false);return obj.transform;}
    /// <summary>
    /// A renderer is added to a mount only once. Its pre-mod forceRenderingOff is stored only on
    /// first sight, so a second mount cannot overwrite it with an already altered value.
    /// </summary>
    private void Register(VisualMount mount,Renderer r){if(!r||mount.Originals.Contains(r))return;if(!originals.ContainsKey(r))originals.Add(r,r.forceRenderingOff);mount.Originals.Add(r);}
    /// <summary>
    /// FollowVisuals is called per camera and per patched Update. Following anchors is harmless to
    /// repeat, but the door step below is guarded to run once per frame.
    /// </summary>
    private void FollowVisuals(){
        visuals.RemoveAll(m=>!m.Root);
        // Only bus mounts set Follow. Their unparented root is placed at the stored local pose
        // relative to the anchor, without inheriting its scale.
        foreach(var visual in visuals)if(visual.Follow){visual.Root.position=visual.Follow.TransformPoint(visual.LocalPosition);visual.Root.rotation=visual.Follow.rotation*visual.LocalRotation;}
        // Without the frame guard, doors would advance once per camera and per tick, opening
        // several times too fast.
        if(doorFrame==Time.frameCount)return;doorFrame=Time.frameCount;doors.RemoveAll(d=>!d.Pivot);
        // Bus doors open while the hangar doors are not closed, and car doors while their
        // trigger's boolValue is true. Open moves at 2.6 per second, so a full swing takes about
        // 0.38 s. A car door with Side -1 yaws +68° at full open and one with Side 1 yaws -68°. A
        // bus door slides Side*0.52 along local x.
        foreach(var door in doors){var round=StartOfRound.Instance;var open=door.Bus?round&&!round.hangarDoorsClosed:door.Trigger&&door.Trigger.boolValue;door.Open=Mathf.MoveTowards(door.Open,open?1f:0f,Time.deltaTime*2.6f);if(door.Bus)door.Pivot.localPosition=door.Closed+Vector3.right*(door.Side*.52f*door.Open);else door.Pivot.localRotation=Quaternion.Euler(0,-door.Side*68f*door.Open,0);}
    }
    private void BeforeCamera(ScriptableRenderContext context,Camera camera){ApplyCamera(camera);}
    private void AfterCamera(ScriptableRenderContext context,Camera camera){cameraVisibility.End(camera);}
    /// <summary>
    /// The legacy path is used only when no render pipeline asset is active, so a camera is never
    /// handled twice.
    /// </summary>
    private void BeforeLegacy(Camera camera){if(!GraphicsSettings.currentRenderPipeline)ApplyCamera(camera);}
    private void AfterLegacy(Camera camera){if(!GraphicsSettings.currentRenderPipeline)cameraVisibility.End(camera);}
    private void ApplyCamera(Camera camera){
        // Visuals are moved before Begin so the inside test in CameraValues uses this frame's
        // poses.
        if(!camera)return;FollowVisuals();cameraVisibility.Begin(camera,CameraValues(camera));if(!cameraReported){cameraReported=true;Logger.LogInfo("VISIBILIDAD: callbacks de camara activos; camara="+camera.name+"; restauracion anidada y exterior persistente.");}
    }
    private void ApplyDefaultVisibility(){
        // While Depth is nonzero, values are left to the camera scope that is open.
        if(cameraVisibility.Depth!=0)return;
        // The persistent state between camera callbacks matches what the local player's gameplay
        // camera sees. With no player camera, the inside tests are false, so skins show and
        // originals are hidden.
        var round=StartOfRound.Instance;var camera=round&&round.localPlayerController?round.localPlayerController.gameplayCamera:null;
        foreach(var pair in CameraValues(camera))if(pair.Key)pair.Key.forceRenderingOff=pair.Value;
    }
    private IEnumerable<KeyValuePair<Renderer,bool>> CameraValues(Camera camera){
        // The vehicle test uses the camera position in the skin root's scaled local space, so the
        // cabin box scales with the vehicle. For example, local (0.3, 1.2, 0) is inside. A
        // destroyed car counts as inside, which hides the skin and restores the originals. The
        // ship test grows the interior bounds' size by 0.65, which is 0.325 per side. Skins get
        // forceRenderingOff = inside. Originals get their stored value when inside and are forced
        // off otherwise.
        foreach(var visual in visuals){bool inside=false;if(camera&&visual.Vehicle){var local=visual.Root.InverseTransformPoint(camera.transform.position);inside=Mathf.Abs(local.x)<.89f&&local.y>.7f&&local.y<1.85f&&local.z>-1.7f&&local.z<1.05f;if(visual.Vehicle.carDestroyed)inside=true;}else if(camera&&visual.Interior){var bounds=visual.Interior.bounds;bounds.Expand(0.65f);inside=bounds.Contains(camera.transform.position);} foreach(var renderer in visual.Skin)if(renderer)yield return new KeyValuePair<Renderer,bool>(renderer,inside);foreach(var renderer in visual.Originals)if(renderer)yield return new KeyValuePair<Renderer,bool>(renderer,inside?originals[renderer]:true);}
    }
    /// <summary>
    /// Puts every tracked renderer back: skins shown and originals at their stored pre-mod values.
    /// </summary>
    private void ResetCamera(){cameraVisibility.Clear();foreach(var visual in visuals){foreach(var renderer in visual.Skin)if(renderer)renderer.forceRenderingOff=false;}foreach(var pair in originals)if(pair.Key)pair.Key.forceRenderingOff=pair.Value;}

    /// <summary>
    /// Builds one mesh and child object per material group of the parts. Wheel parts are dropped
    /// unless includeWheels is set, and twoSided adds inward-facing copies of every triangle.
    /// </summary>
    private void Geometry(Transform root,List<Part>parts,bool includeWheels,int layer,bool twoSided=false)
    {
        foreach(var group in parts.Where(p=>includeWheels||!p.Wheel).GroupBy(p=>p.Material))
        {
            var verticesList=new List<Vector3>();var triangles=new List<int>();
            foreach(var part in group)
            {
                // Only these curved parts are welded so their normals are averaged and shade
                // smoothly. Other parts keep their own vertices and stay faceted.
                bool smooth=part.Name.Contains("Body")||part.Name.Contains("Roof")||part.Name.Contains("RoundedMirror")||part.Name.Contains("Glazing")||part.Name=="WindowShell";
                var map=new Dictionary<(int,int,int),int>();var remap=new int[part.Vertices.Count];
                // Welding keys round positions to 1e-5 units and are local to one part. For
                // example, x 0.123456 and 0.1234561 both give key 12346 and share a vertex.
                for(int i=0;i<part.Vertices.Count;i++){var p=part.Vertices[i];var key=((int)Math.Round(p.X*100000f),(int)Math.Round(p.Y*100000f),(int)Math.Round(p.Z*100000f));int mapped;if(smooth&&map.TryGetValue(key,out mapped))remap[i]=mapped;else{mapped=verticesList.Count;verticesList.Add(new Vector3(p.X,p.Y,p.Z));remap[i]=mapped;if(smooth)map[key]=mapped;}}
                foreach(var t in part.Triangles)triangles.Add(remap[t]);
            }
            // Normals are recalculated after welding, so shared vertices average their faces. The
            // mesh is tracked for cleanup in Scan and Shutdown.
            var mesh=new Mesh{name="Vehicle_"+group.Key};meshes.Add(mesh);mesh.vertices=verticesList.ToArray();mesh.triangles=triangles.ToArray();mesh.RecalculateNormals();mesh.RecalculateBounds();
            if(twoSided)
            {
                // Vertices are duplicated with negated normals. The copied triangles swap their
                // last two indices so the back faces wind the other way.
                var baseNormals=mesh.normals;var normalsList=new List<Vector3>(baseNormals);var offset=verticesList.Count;verticesList.AddRange(verticesList.ToArray());normalsList.AddRange(baseNormals.Select(p=>-p));var baseTriangles=triangles.ToArray();
                for(int i=0;i<baseTriangles.Length;i+=3)triangles.AddRange(new[]{baseTriangles[i]+offset,baseTriangles[i+2]+offset,baseTriangles[i+1]+offset});
                // The check runs on the doubled count, as indices above 65535 do not fit the
                // mesh's 16-bit index format.
                if(verticesList.Count>65535)throw new InvalidOperationException("Puerta supera limite de vertices: "+group.Key);
                // Normals are assigned rather than recalculated, so the inward copies keep their
                // negated normals.
                mesh.vertices=verticesList.ToArray();mesh.triangles=triangles.ToArray();mesh.normals=normalsList.ToArray();mesh.RecalculateBounds();
            }
            // The object takes the caller's layer so the skin is culled like the body it replaces.
            var obj=new GameObject(mesh.name){layer=layer};obj.transform.SetParent(root,false);obj.AddComponent<MeshFilter>().sharedMesh=mesh;var renderer=obj.AddComponent<MeshRenderer>();renderer.sharedMaterial=palette[group.Key];
        }
    }
    /// <summary>
    /// The vehicle root itself is refused, as registering its whole tree would hide wheels and
    /// interior too.
    /// </summary>
    private void RegisterTree(VisualMount mount,Transform tree,Transform vehicleRoot){ if(!tree||tree==vehicleRoot)return; foreach(var renderer in tree.GetComponentsInChildren<MeshRenderer>(true))Register(mount,renderer);}
    private void MakeMirage(VehicleController v)
    {
        Transform parent=null;
        // The root stays inactive until the mount completes, so a half-built skin is never drawn.
        try{ parent=Root("Ruta3_Mirage",v.transform);parent.gameObject.SetActive(false);
        if(v.FrontLeftWheel&&v.FrontRightWheel&&v.BackLeftWheel&&v.BackRightWheel){
            // Scales come from the wheel positions. For example, front wheels 2.37 apart give
            // trackWidth 1.5 and axles 3.6 apart give wheelBase 1.5. The root is then lowered by
            // .34*1.5 = 0.51 at scale Y 1. The flattened front-minus-rear axis turns the skin to
            // face forward.
            Vector3 frontLocal=v.transform.InverseTransformPoint((v.FrontLeftWheel.transform.position+v.FrontRightWheel.transform.position)*.5f),rearLocal=v.transform.InverseTransformPoint((v.BackLeftWheel.transform.position+v.BackRightWheel.transform.position)*.5f);
            float trackWidth=Mathf.Clamp(Vector3.Distance(v.transform.InverseTransformPoint(v.FrontLeftWheel.transform.position),v.transform.InverseTransformPoint(v.FrontRightWheel.transform.position))/1.58f,.2f,8f);
            float wheelBase=Mathf.Clamp(Vector3.Distance(frontLocal,rearLocal)/2.4f,.2f,8f);
            Vector3 axis=frontLocal-rearLocal;axis.y=0;
            parent.localRotation=axis.sqrMagnitude>.001f?Quaternion.LookRotation(axis,Vector3.up):Quaternion.identity;
            parent.localRotation*=Quaternion.Euler(0,carYaw.Value,0);
            parent.localScale=Vector3.Scale(new Vector3(trackWidth,trackWidth,wheelBase),carScale.Value);
            parent.localPosition=(frontLocal+rearLocal)*.5f-Vector3.up*(.34f*trackWidth*carScale.Value.y)+carOffset.Value;
            Logger.LogInfo("Calibracion Mirage: posicion="+parent.localPosition+" escala="+parent.localScale+"; frente="+frontLocal+" atras="+rearLocal);
        }else{parent.localPosition=carOffset.Value;parent.localScale=carScale.Value;parent.localRotation=Quaternion.Euler(0,carYaw.Value,0);Logger.LogWarning("No se encontraron todas las ruedas; usando ajuste manual del Mirage.");}
        int layer=v.mainBodyMesh?v.mainBodyMesh.gameObject.layer:0;
        // SplitMirageDoors is used as index 0 body, 1 left door and 2 right door. The body is
        // built without wheels, so the real wheels stay visible.
        var mirageParts=Factory.SplitMirageDoors(Factory.Mirage());Geometry(parent,mirageParts[0],false,layer);
        // The driver trigger's position in skin space tells which side's door it drives. Without a
        // trigger the driver side is taken as -1.
        int driverSide=v.driverSideDoorTrigger&&parent.InverseTransformPoint(v.driverSideDoorTrigger.transform.position).x>0?1:-1;
        foreach(var side in new[]{-1,1})
        {
            var hinge=new Vector3(side*.76f,0,.69f);var pivot=new GameObject(side<0?"Mirage_LeftDoor":"Mirage_RightDoor").transform;pivot.SetParent(parent,false);pivot.localPosition=hinge;
            // Door vertices are shifted by minus the hinge, and the pivot sits at the hinge. At
            // Open 0 the door stays where the model put it and swings about a vertical axis
            // through (±0.76, 0, 0.69).
            var panel=mirageParts[side<0?1:2];foreach(var part in panel)for(int i=0;i<part.Vertices.Count;i++){var p=part.Vertices[i];part.Vertices[i]=new Point(p.X-hinge.x,p.Y-hinge.y,p.Z-hinge.z);}
            Geometry(pivot,panel,false,layer,true);
            doors.Add(new DoorMotion{Pivot=pivot,Side=side,Trigger=side==driverSide?v.driverSideDoor:v.passengerSideDoor});
        }
        // Skin is captured after both doors exist, so door renderers hide together with the body.
        var visual=new VisualMount{Root=parent,Vehicle=v,Skin=parent.GetComponentsInChildren<Renderer>(true)};
        if(hideBody.Value){
            Register(visual,v.mainBodyMesh);Register(visual,v.lod1Mesh);Register(visual,v.lod2Mesh);
            if(v.driverSideDoor)RegisterTree(visual,v.driverSideDoor.transform,v.transform);if(v.passengerSideDoor)RegisterTree(visual,v.passengerSideDoor.transform,v.transform);
            if(v.carHoodAnimator)RegisterTree(visual,v.carHoodAnimator.transform,v.transform);
            if(v.backDoorContainer)RegisterTree(visual,v.backDoorContainer.transform,v.transform);
            foreach(var renderer in v.GetComponentsInChildren<Renderer>(true))
            {
                // Besides the explicit body parts, any mesh renderer is hidden except the skin,
                // the four wheels, the destroyed-truck mesh subtree, players, held items and cabin
                // parts whose names contain these words.
                if(!(renderer is MeshRenderer||renderer is SkinnedMeshRenderer))continue;
                if(renderer.transform.IsChildOf(parent))continue;
                if(renderer==v.leftWheelMesh||renderer==v.rightWheelMesh||renderer==v.backLeftWheelMesh||renderer==v.backRightWheelMesh)continue;
                if(v.destroyedTruckMesh&&renderer.transform.IsChildOf(v.destroyedTruckMesh.transform))continue;
                if(renderer.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>()||renderer.GetComponentInParent<GrabbableObject>())continue;
                string lowerName=renderer.name.ToLowerInvariant();
                if(new[]{"steering","dashboard","seat","radio","gearstick","button"}.Any(lowerName.Contains))continue;
                Register(visual,renderer);
            }
        }
        // Wheels are taken back out even if a door or hood tree registered them.
        // ApplyDefaultVisibility right after mounting hides the originals without waiting for a
        // tick.
        foreach(var renderer in new[]{v.leftWheelMesh,v.rightWheelMesh,v.backLeftWheelMesh,v.backRightWheelMesh}) if(renderer)visual.Originals.Remove(renderer);visuals.Add(visual);parent.gameObject.SetActive(true);mounted.Add(v.transform);ApplyDefaultVisibility();Logger.LogInfo("MONTAJE OK: Mirage 0.6.4; sin rotulos; piezas originales ocultas desde fuera="+visual.Originals.Count);Logger.LogInfo("Mallas originales Mirage: "+string.Join(", ",visual.Originals.Select(o=>o.name)));
        }catch{
            // The vehicle is not added to mounted, so the next Scan, 30 s later, tries again. Only
            // the body and LOD renderers are restored here.
            if(parent){roots.Remove(parent.gameObject);UnityEngine.Object.Destroy(parent.gameObject);}
            foreach(var renderer in new[]{v.mainBodyMesh,v.lod1Mesh,v.lod2Mesh})if(renderer&&originals.TryGetValue(renderer,out bool visible)){renderer.forceRenderingOff=visible;originals.Remove(renderer);}        
            throw;
        }
    }
    /// <summary>
    /// Wraps the ship's inner room in a microbus skin aligned from the ship door toward the room
    /// center, sized to enclose the room, and placed so its rear end meets the door.
    /// </summary>
    private void MakeBus(Transform anchor,Collider inner)
    {
        Transform parent=null;
        try{
        // Configured size is clamped to X 3–20, Y 3–15 and Z 6–35. Fitting the interior below can
        // still grow it past these limits.
        Vector3 wanted=busSize.Value;wanted=new Vector3(Mathf.Clamp(wanted.x,3,20),Mathf.Clamp(wanted.y,3,15),Mathf.Clamp(wanted.z,6,35));
        // The root has no parent, so it does not inherit the anchor's scale. Its VisualMount stores
        // its pose relative to the anchor, and FollowVisuals copies only position and rotation each
        // frame.
        parent=Root("Ruta3_Microbus",null);parent.gameObject.SetActive(false);
        var round=StartOfRound.Instance;
        // The direction points from the door node to the room center. Without a door node the
        // fallback point makes it equal anchor.forward.
        Vector3 direction=inner.bounds.center-(round&&round.shipDoorNode?round.shipDoorNode.position:(inner.bounds.center-anchor.forward));direction.y=0;
        parent.rotation=direction.sqrMagnitude>.01f?Quaternion.LookRotation(direction,Vector3.up):anchor.rotation;
        parent.rotation*=Quaternion.Euler(0,busYaw.Value,0);
        // Measure alignment at every cuboid corner.
        var corners=new List<Vector3>();var cuboid=inner as BoxCollider;
        foreach(int sx in new[]{-1,1})foreach(int sy in new[]{-1,1})foreach(int sz in new[]{-1,1}){Vector3 local=new Vector3(sx,sy,sz);corners.Add(cuboid?cuboid.transform.TransformPoint(cuboid.center+Vector3.Scale(cuboid.size,local)*.5f):inner.bounds.center+Vector3.Scale(inner.bounds.extents,local));}
        // required holds the half-extents of the room in the skin's rotated frame, taken from the
        // box collider's 8 corners or from the bounds corners for other colliders.
        Vector3 required=Vector3.zero;foreach(var corner in corners){var local=Quaternion.Inverse(parent.rotation)*(corner-inner.bounds.center);required=Vector3.Max(required,new Vector3(Mathf.Abs(local.x),Mathf.Abs(local.y),Mathf.Abs(local.z)));}
        // Margins are added to twice the half-extents. For example, required (2, 1.5, 5) needs
        // (4.7, 4.4, 11.6), so the default (5.5, 4.2, 11) grows to (5.5, 4.4, 11.6).
        wanted=Vector3.Max(wanted,new Vector3(required.x*2+.7f,required.y*2+1.4f,required.z*2+1.6f));
        // The skin origin goes 0.8 below the room's lowest extent, and the offset is applied in
        // the skin's rotated frame.
        parent.position=inner.bounds.center-Vector3.up*(required.y+.8f);
        parent.position+=parent.rotation*busOffset.Value;
        // Each axis is divided by a fixed divisor. For example, 5.5 wide gives scale X 5.5/2.1 ≈
        // 2.62.
        parent.localScale=new Vector3(wanted.x/2.1f,wanted.y/2.68f,wanted.z/6.5f);
        // The root moves along its forward so the door node ends at local z ≈ -3.26, plus another
        // 0.12 world units behind that plane.
        if(round&&round.shipDoorNode){Vector3 axis=parent.forward;float currentDepth=Vector3.Dot(round.shipDoorNode.position-parent.position,axis);parent.position+=axis*(currentDepth+3.26f*parent.localScale.z+.12f);}
        var parts=Factory.Microbus();
        // The bus body keeps its wheel parts and uses layer 0.
        Geometry(parent,parts.Where(p=>!p.Name.StartsWith("RearDoor")).ToList(),true,0);
        foreach(var side in new[]{-1,1}){
            string name=side<0?"RearDoorLeft":"RearDoorRight";var hinge=new GameObject(name).transform;hinge.SetParent(parent,false);
            Geometry(hinge,parts.Where(p=>p.Name==name).ToList(),false,0);
            // Rear door pivots start at the root origin, with Closed zero, and slide sideways
            // rather than swing.
            doors.Add(new DoorMotion{Pivot=hinge,Side=side,Bus=true,Closed=Vector3.zero});
        }
        // The pose relative to the anchor is captured after all placement, and FollowVisuals
        // reapplies it every frame.
        var visual=new VisualMount{Root=parent,Follow=anchor,LocalPosition=anchor.InverseTransformPoint(parent.position),LocalRotation=Quaternion.Inverse(anchor.rotation)*parent.rotation,Interior=inner,Skin=parent.GetComponentsInChildren<Renderer>(true)};
        // The search climbs to an ancestor named HangarShip. If none exists, no ship renderers are
        // hidden.
        var hangar=anchor;while(hangar.parent&&hangar.name!="HangarShip")hangar=hangar.parent;
        if(hangar.name=="HangarShip")foreach(var renderer in hangar.GetComponentsInChildren<Renderer>(true)){if(!(renderer is MeshRenderer||renderer is SkinnedMeshRenderer))continue;if(renderer.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>()||renderer.GetComponentInParent<GrabbableObject>()||renderer.GetComponentInParent<VehicleController>())continue;
            // The rule key is the path below the hangar plus the shared mesh name, for example
            // A/B/R/M for renderer R with mesh M under A/B.
            string exteriorPath=renderer.name;for(var path=renderer.transform.parent;path&&path!=hangar;path=path.parent)exteriorPath=path.name+"/"+exteriorPath;var meshFilter=renderer.GetComponent<MeshFilter>();if(meshFilter&&meshFilter.sharedMesh)exteriorPath+="/"+meshFilter.sharedMesh.name;
            // Renderers that match KeepAccess stay visible from outside. Every other mesh renderer
            // is hidden from outside, except players, items and vehicles.
            if(ShipExteriorRules.KeepAccess(exteriorPath)) Logger.LogInfo("ACCESO EXTERIOR conservado: "+exteriorPath);
            else Register(visual,renderer);
        }
        visuals.Add(visual);parent.gameObject.SetActive(true);mounted.Add(anchor);ApplyDefaultVisibility();
        Logger.LogInfo("MONTAJE OK: Microbus 0.6.4; ancla sin escala heredada; tamano="+wanted+"; hulls originales="+visual.Originals.Count+"; sin rotulos.");
        Logger.LogInfo("Mallas exteriores candidatas: "+string.Join(", ",visual.Originals.Select(o=>o.name)));
        }catch{if(parent){roots.Remove(parent.gameObject);UnityEngine.Object.Destroy(parent.gameObject);}throw;}
    }
    /// <summary>
    /// Unsubscribes everything Initialize added, removes the patches, restores all renderers, then
    /// destroys created objects, materials and meshes. It also runs from Start's rollback, where
    /// hooks may still be null.
    /// </summary>
    private void Shutdown(){Logger.LogInfo("Cierre de runtime Ruta3; retirando enganches.");SceneManager.sceneLoaded-=SceneLoaded;Application.quitting-=Shutdown;RenderPipelineManager.beginCameraRendering-=BeforeCamera;RenderPipelineManager.endCameraRendering-=AfterCamera;Camera.onPreCull-=BeforeLegacy;Camera.onPostRender-=AfterLegacy;if(Instance==this)Instance=null;hooks?.UnpatchSelf();ResetCamera();foreach(var r in roots)if(r)UnityEngine.Object.Destroy(r);foreach(var m in materials)if(m)UnityEngine.Object.Destroy(m);foreach(var m in meshes)if(m)UnityEngine.Object.Destroy(m);}
    /// <summary>
    /// Root is the skin root. Follow and Interior are set only for the ship mount, and Vehicle only
    /// for car mounts. Originals are the renderers this mount hides from outside.
    /// </summary>
    private sealed class VisualMount{public Transform Root,Follow;public Vector3 LocalPosition;public Quaternion LocalRotation;public Collider Interior;public VehicleController Vehicle;public Renderer[] Skin;public readonly List<Renderer>Originals=new();}

    /// <summary>
    /// Runs after each StartOfRound.Update. The heavy work is throttled by Scan and by the door
    /// frame guard.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound),"Update")]
    private static class RoundTick
    {
        [HarmonyPostfix]
        internal static void Postfix()
        {
            // Postfixes may still run after Shutdown has cleared Instance, so they do nothing
            // then.
            if(Instance==null)return;
            if(!roundHookReported){roundHookReported=true;Instance.Logger.LogInfo("Enganche de partida ejecutado.");}
            Instance.Scan();Instance.FollowVisuals();Instance.ApplyDefaultVisibility();
        }
    }

    /// <summary>
    /// Runs after every vehicle's Update, so with several vehicles these calls repeat within a
    /// frame. Scan's throttle and the door frame guard keep the repeats cheap.
    /// </summary>
    [HarmonyPatch(typeof(VehicleController),"Update")]
    private static class VehicleTick
    {
        [HarmonyPostfix]
        internal static void Postfix(VehicleController __instance)
        {
            if(Instance==null)return;
            Instance.Scan();Instance.FollowVisuals();Instance.ApplyDefaultVisibility();
        }
    }
}
