/*
 * Builds a procedural twelve-can carton and drives the runtime behaviour of a single can and of
 * the whole carton. QapkaModel creates its materials once in the constructor. CreateCan turns
 * CanProfile into a printed wall and adds primitive rim, lid and tab parts. CreateCarton clones
 * one can into a centred 4×3 grid inside a printed tray under a film wrap. QapkaCan launches once
 * through the trap's activation and timer, and puts the impact flag back after a fixed flight.
 * QapkaCarton breaks once and spills twelve networked cans, using the same CanPosition grid as the
 * model.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace TalriDor;

internal sealed class QapkaModel
{
    /// <summary>
    /// Columns × Rows must equal CanCount: the loops count to CanCount, but CanPosition derives
    /// each slot from Columns and Rows.
    /// </summary>
    internal const int Columns = 4, Rows = 3, CanCount = 12;
    internal const float CanHeight = 0.248f, CanDiameter = 0.113f;
    private const float Spacing = 0.118f, PackWidth = 0.485f, PackDepth = 0.368f;
    private const float TrayBottom = -0.144f, TrayTop = -0.055f;

    // radius, height (metres).
    private static readonly (float, float)[] CanProfile =
    {
        (.046f,-.118f),(.053f,-.113f),(.0565f,-.1f),(.0565f,.091f),(.054f,.103f),(.048f,.114f),(.047f,.12f),
    };

    /// <summary>
    /// One set of materials per model instance, shared by every can and clone it builds.
    /// </summary>
    private readonly Material printed, carton, aluminum, dark, cardboard, wrap;

    internal QapkaModel(Shader shader, Texture2D canLabel, Texture2D cartonLabel)
    {
        var lit = MemeCollectibleModels.ResolveShader(shader);
        printed = MemeCollectibleModels.Printed(lit, "Qapka – potisk plechovky", canLabel, .65f);
        carton = MemeCollectibleModels.Printed(lit, "Qapka – potisk kartonu", cartonLabel, .14f);
        aluminum = ValuableMaterials.Lit(lit, "Hliníkový okraj", new Color32(181, 190, 185, 255), .72f);
        dark = ValuableMaterials.Lit(lit, "Tmavé víčko", new Color32(35, 40, 35, 255), .54f);
        cardboard = ValuableMaterials.Lit(lit, "Hrana kartonu", new Color32(134, 101, 43, 255), .19f);
        // Falls back to the resolved lit shader when the built-in Standard shader cannot be found.
        wrap = FlyGunJarModel.Glass(Shader.Find("Standard") ?? lit, new Color32(225, 238, 225, 43));
        // The guard skips shaders that have no _Metallic property.
        if (aluminum.HasProperty("_Metallic")) aluminum.SetFloat("_Metallic", .72f);
    }

    /// <summary>
    /// Centres the grid on the origin: index 5 is column 1, row 1, giving x = (1 − 1.5) × 0.118 =
    /// −0.059 and z = 0. Index 0 gives (−0.177, 0, −0.118). No slot is ever exactly at the origin.
    /// </summary>
    internal static Vector3 CanPosition(int index) => new(
        (index % Columns - (Columns - 1) * .5f) * Spacing, 0f, (index / Columns - (Rows - 1) * .5f) * Spacing);

    internal (GameObject root, GameObject tab, Transform hole) CreateCan(Transform parent)
    {
        var can = new GameObject("Qapka plechovka") { layer = parent.gameObject.layer };
        can.transform.SetParent(parent, false);
        // Lathes CanProfile into rings of segments + 1 vertices. The repeated seam vertex lets u
        // run from 0 to 1 so the label texture wraps without smearing.
        var wall = new MemeCollectibleModels.Surface(1);
        const int segments = 36;
        for (var stop = 0; stop < CanProfile.Length; stop++)
        {
            var (radius, height) = CanProfile[stop];
            for (var step = 0; step <= segments; step++)
            {
                var u = step / (float)segments;
                // Subtracting .25 turns by a quarter. At u = 0 the angle is −π/2, which places the
                // label seam at x = −radius, z = 0.
                var angle = (u - .25f) * 2f * Mathf.PI;
                wall.Point(new Vector3(radius * Mathf.Sin(angle), height, radius * Mathf.Cos(angle)),
                    new(1 - u, Mathf.InverseLerp(-.118f, .12f, height)));
                // The first ring and the first column have no previous ring or vertex to join, so
                // only their vertices are added.
                if (stop == 0 || step == 0) continue;
                // The index arithmetic counts vertices in the order they are added here. For stop
                // 1, step 1: topRight = 38 and topLeft = 1, so the quad joins 0, 1, 38, 37.
                var topRight = stop * (segments + 1) + step;
                var topLeft = topRight - segments - 1;
                wall.Quad(0, topLeft - 1, topLeft, topRight, topRight - 1, false);
            }
        }

        wall.Attach(can.transform, "Potištěný plášť", printed);
        Primitive(can.transform, "Spodní lem", PrimitiveType.Cylinder, new Vector3(0f, -.119f, 0f), new Vector3(.096f, .004f, .096f), aluminum);
        Primitive(can.transform, "Lem víčka", PrimitiveType.Cylinder, new Vector3(0f, .119f, 0f), new Vector3(.098f, .005f, .098f), aluminum);
        Primitive(can.transform, "Víčko", PrimitiveType.Cylinder, new Vector3(0f, .123f, 0f), new Vector3(.086f, .002f, .086f), dark);
        var tab = Primitive(can.transform, "Uzávěr otvoru", PrimitiveType.Sphere, new Vector3(0f, .126f, .019f),
            new Vector3(.028f, .004f, .021f), aluminum);
        var ring = Primitive(can.transform, "Očko", PrimitiveType.Sphere, new Vector3(0f, .129f, -.009f),
            new Vector3(.022f, .006f, .037f), aluminum);
        // Position and scale are in the ring's local, already-scaled space, which is why these
        // values are much larger than the other parts.
        Primitive(ring.transform, "Otvor očka", PrimitiveType.Sphere, new Vector3(0f, .44f, -.11f),
            new Vector3(.47f, .3f, .51f), dark);
        // Returns the ring's transform as hole, not the dark inner sphere.
        return (can, tab, ring.transform);
    }

    internal void CreateCarton(Transform parent)
    {
        // The first can built serves as both the template and the can in slot 0, so exactly
        // CanCount cans exist.
        var template = CreateCan(parent).root;
        for (var index = 0; index < CanCount; index++)
        {
            var can = index == 0 ? template : UnityEngine.Object.Instantiate(template, parent, false);
            can.transform.localPosition = CanPosition(index);
            // Yaw cycles through 0°, 7° and 14° so neighbouring cans do not line up their labels.
            can.transform.localRotation = Quaternion.Euler(0f, (index % 3) * 7f, 0f);
        }

        Primitive(parent, "Podlaha kartonu", PrimitiveType.Cube, new Vector3(0f, TrayBottom, 0f),
            new Vector3(PackWidth, .018f, PackDepth), cardboard);
        var wall = new MemeCollectibleModels.Surface(1);
        // The tray walls run from TrayBottom to TrayTop around the pack's half-width and
        // half-depth.
        AddSides(wall, PackWidth * .5f, PackDepth * .5f, TrayBottom, TrayTop);
        wall.Attach(parent, "Potištěné stěny kartonu", carton);
        for (var edge = -1; edge <= 1; edge += 2)
        {
            Primitive(parent, "Hrana kartonu", PrimitiveType.Cube, new(0f, TrayTop, edge * PackDepth * .5f),
                new(PackWidth, .005f, .008f), cardboard);
            Primitive(parent, "Hrana kartonu", PrimitiveType.Cube, new(edge * PackWidth * .5f, TrayTop, 0f),
                new(.008f, .005f, PackDepth), cardboard);
        }

        var film = new MemeCollectibleModels.Surface(1);
        // The film box sits slightly inside the tray footprint. Its top height .134 matches the
        // height FilmTop is given.
        AddSides(film, .241f, .183f, -.037f, .134f);
        FilmTop(film, .241f, .183f, .134f);
        film.Attach(parent, "Průhledný igelit", wrap);
    }

    /// <summary>
    /// Adds four vertical quads forming an open box with no top or bottom. Each face adds its own
    /// four vertices, so every side gets a full 0..1 UV square.
    /// </summary>
    private static void AddSides(MemeCollectibleModels.Surface mesh, float x, float z, float low, float high)
    {
        void Face(Vector3 left, Vector3 right)
        {
            var up = Vector3.up * (high - low);
            mesh.Quad(0, mesh.Point(left, Vector2.zero), mesh.Point(left + up, Vector2.up),
                mesh.Point(right + up, Vector2.one), mesh.Point(right, Vector2.right), false);
        }
        Face(new(x, low, z), new(-x, low, z));
        Face(new(-x, low, -z), new(x, low, -z));
        Face(new(x, low, -z), new(x, low, z));
        Face(new(-x, low, z), new(-x, low, -z));
    }

    /// <summary>
    /// Fans four triangles from a centre point raised .009 above the corners, giving the wrap a
    /// shallow peak.
    /// </summary>
    private static void FilmTop(MemeCollectibleModels.Surface mesh, float x, float z, float y)
    {
        var frontLeft = new Vector3(-x, y, z);
        var frontRight = new Vector3(x, y, z);
        var backLeft = new Vector3(-x, y, -z);
        var backRight = new Vector3(x, y, -z);
        var centre = mesh.Point(new(0f, y + .009f, 0f), Vector2.one * .5f);
        var a = mesh.Point(frontLeft, Vector2.zero);
        var b = mesh.Point(frontRight, Vector2.right);
        var c = mesh.Point(backRight, Vector2.one);
        var d = mesh.Point(backLeft, Vector2.up);
        mesh.Triangle(0, centre, a, b);
        mesh.Triangle(0, centre, b, c);
        mesh.Triangle(0, centre, c, d);
        mesh.Triangle(0, centre, d, a);
    }

    private static GameObject Primitive(Transform parent, string name, PrimitiveType type, Vector3 position, Vector3 size,
        Material material)
    {
        var part = GameObject.CreatePrimitive(type);
        // Removing the collider immediately keeps these visual-only parts out of physics. A
        // deferred Destroy would leave it in place until the end of the frame.
        UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
        part.name = name;
        part.layer = parent.gameObject.layer;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = size;
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
        return part;
    }
}

public sealed class QapkaCan : MonoBehaviour
{
    private const float FlightDuration = 1.8f;
    /// <summary>
    /// Built once per type through reflection: a delegate to Trap's TrapActivateSync, and a by-ref
    /// accessor to the detector's impactDisable field.
    /// </summary>
    private static readonly Action<Trap> Activate = AccessTools.MethodDelegate<Action<Trap>>(
        AccessTools.DeclaredMethod(typeof(Trap), "TrapActivateSync"));
    private static readonly AccessTools.FieldRef<PhysGrabObjectImpactDetector, bool> ImpactDisabled =
        AccessTools.FieldRefAccess<PhysGrabObjectImpactDetector, bool>("impactDisable");
    /// <summary>
    /// Serialized so the values set by Bind persist in the prefab and in its instances.
    /// </summary>
    [SerializeField] private BottleTrap trap;
    [SerializeField] private Transform tab;
    private Rigidbody body;
    private PhysGrabObject grab;
    private PhysGrabObjectImpactDetector impact;
    private float stopAt;
    private bool requested, flying, impactWasDisabled;

    internal void Bind(BottleTrap flight, Transform pullTab)
    {
        trap = flight;
        tab = pullTab;
    }

    /// <summary>
    /// Start must run before OnOpen, which uses body, impact and tab. The timer listener is only
    /// registered here.
    /// </summary>
    private void Start()
    {
        body = GetComponent<Rigidbody>();
        grab = GetComponent<PhysGrabObject>();
        impact = GetComponent<PhysGrabObjectImpactDetector>();
        GetComponent<PhotonView>().RefreshRpcMonoBehaviourCache();
        loaforcsSoundAPI.Core.AudioSourceAdditionalData.GetOrCreate(trap.FlyLoop.Source).DisableReplacing = true;
        trap.bottleTimer.AddListener(OnOpen);
    }

    internal void TryLaunch()
    {
        // Only the master client or a singleplayer game can request a launch, and only once.
        // requested is never cleared, so each can launches at most once.
        if (requested || body == null || grab == null || grab.dead || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        requested = true;
        Activate(trap);
    }

    private void OnOpen()
    {
        // Also set on clients, so a later TryLaunch on this can does nothing.
        requested = true;
        flying = true;
        stopAt = Time.time + FlightDuration;
        tab.localRotation = Quaternion.Euler(-57f, 0f, 0f);
        // Saves the current impact flag so Update can restore it after the flight.
        impactWasDisabled = ImpactDisabled(impact);
        ImpactDisabled(impact) = true;
        // The tab and the impact flag change on every peer. Only the master client moves a
        // non-kinematic body.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || body.isKinematic) return;
        var hingeAxis = transform.right;
        // Flips the can 144° about its own right axis, then throws it upward with a little drift
        // along that axis. VelocityChange ignores mass.
        body.rotation = Quaternion.AngleAxis(144f, hingeAxis) * body.rotation;
        body.linearVelocity = Vector3.up * 4.8f + hingeAxis * 1.35f;
        body.AddTorque(hingeAxis * 9f + Vector3.up * 4f, ForceMode.VelocityChange);
    }

    private void FixedUpdate()
    {
        // While flying, speed is capped at 12 m/s on the simulating peer.
        if (flying && !body.isKinematic && SemiFunc.IsMasterClientOrSingleplayer())
            body.linearVelocity = Vector3.ClampMagnitude(body.linearVelocity, 12f);
    }

    private void Update()
    {
        // FlightDuration (1.8 s) after OnOpen, the trap and its loop stop and the impact flag
        // returns to its saved value.
        if (!flying || Time.time < stopAt) return;
        flying = false;
        trap.TrapStop();
        trap.FlyLoop.Source.Stop();
        ImpactDisabled(impact) = impactWasDisabled;
    }
}

public sealed class QapkaCarton : MonoBehaviour
{
    [SerializeField] private string canPath = "";
    private bool breaking, spilled;

    internal void Bind(string path) => canPath = path;

    /// <summary>
    /// breaking guards against repeated damage calls; spilled blocks a break once cans have
    /// dropped.
    /// </summary>
    internal void BreakAfterDamage(PhysGrabObjectImpactDetector impact)
    {
        if (breaking || spilled) return;
        breaking = true;
        impact.DestroyObject(true, false);
    }

    internal void Spill()
    {
        // If the prefab lookup fails, spilled stays false, so a later call can try again.
        if (spilled || !NetworkPrefabs.TryGetNetworkPrefabRef(canPath, out var can)) return;
        spilled = true;
        var origin = transform.position;
        // Only the carton's yaw is used, so a tilted carton still spills level.
        var pose = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        for (var index = 0; index < QapkaModel.CanCount; index++)
        {
            var slot = QapkaModel.CanPosition(index);
            // Normalising is always valid because no grid slot sits at the origin.
            var outward = pose * slot.normalized;
            // Each can starts at its grid slot pushed out 1.2× from the carton centre. Heights
            // cycle through .18, .22 and .26 so the cans do not overlap.
            var position = origin + pose * slot * 1.2f + Vector3.up * (.18f + .04f * (index % 3));
            var rotation = pose * Quaternion.Euler(21f + 17f * (index % 3), 27f * index, 65f);
            ValuableSpill.Drop(can, position, rotation, outward * 1.65f + Vector3.up * .57f);
        }
    }
}
