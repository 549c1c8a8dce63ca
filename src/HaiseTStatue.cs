/*
 * Builds a gold statue out of Unity primitives and one revolved mesh, then poses it in a squat
 * driven by two numbers. HaiseTModel.Create assembles materials, the plinth, body parts and named
 * pivots under one scaled root, then attaches a HaiseTModel. Its BindRig looks those pivots up by
 * name, so the names used in Create and the lookup paths must match. ApplySquat places the hips,
 * spine and head, then each LimbRig reads the spine-mounted shoulder and the shoe's ankle anchor
 * and re-poses the leg and arm capsules. HaiseTStatue plays a timed squat on Thank, blending from
 * the current pose and calling ApplySquat each frame until the curve ends.
 */
using System;
using UnityEngine;

namespace TalriDor;

/// <summary>
/// A larger plinthed statue using the game's render pipeline shader.  A
/// two-segment rig leaves the feet planted while the waist alone descends into
/// a squat.
/// </summary>
internal sealed class HaiseTModel : MonoBehaviour
{
    /// <summary>
    /// Standing and full-squat local positions for the pelvis and shoulder line; ApplySquat
    /// interpolates each pair by depth, which Vector3.Lerp clamps to 0..1.
    /// </summary>
    private static readonly Vector3 RaisedHips = new(0f, 0.125f, -0.255f);
    private static readonly Vector3 LoweredHips = new(0f, -0.225f, -0.27f);
    private static readonly Vector3 RaisedShoulders = new(0f, 0.155f, 0.235f);
    private static readonly Vector3 LoweredShoulders = new(0f, 0.105f, 0.17f);

    private Transform hips;
    private Transform upper;
    private Transform head;
    /// <summary>
    /// Stays null until BindRig runs, and BindRig uses that null as its not-yet-bound test.
    /// </summary>
    private LimbRig[] limbs;

    /// <summary>
    /// References for one side's leg, shoe and arm; direction is -1 for Left and +1 for Right and
    /// mirrors every x offset.
    /// </summary>
    private readonly struct LimbRig
    {
        private readonly int direction;
        private readonly Transform shoulder;
        private readonly Transform wrist;
        private readonly Transform sleeve;
        private readonly Transform forearm;
        private readonly Transform thigh;
        private readonly Transform shin;
        private readonly Transform foot;
        private readonly Transform ankle;

        internal LimbRig(int direction, Transform shoulder, Transform wrist,
            Transform sleeve, Transform forearm, Transform thigh, Transform shin,
            Transform foot, Transform ankle)
        {
            this.direction = direction;
            this.shoulder = shoulder;
            this.wrist = wrist;
            this.sleeve = sleeve;
            this.forearm = forearm;
            this.thigh = thigh;
            this.shin = shin;
            this.foot = foot;
            this.ankle = ankle;
        }

        internal void Apply(Transform model, Vector3 pelvis, float depth, float weightShift)
        {
            // Positive when weightShift pushes toward this side, because a positive shift moves
            // the pelvis toward +x, the right side's direction.
            float weighted = direction * weightShift;
            // The foot pitches forward with depth and with weight moving away
            // from this side, while the toe stays on the plinth.
            float kneeOverlap = depth * 4f + Mathf.Max(0f, -weighted) * 9f;
            // The yaw widens from 22 to 28 degrees with depth and the pitch turns about the yawed
            // foot's own x axis; for example, depth 1 with the weight fully on the other side
            // gives 4 + 9 = 13 degrees of pitch.
            foot.localRotation = Quaternion.Euler(0f, direction * (22f + 6f * depth), 0f)
                * Quaternion.Euler(kneeOverlap, 0f, 0f);

            // Leg parts live under a leg pivot at the root origin with no rotation, so model-space
            // points serve directly as their local positions.
            Vector3 thighTop = pelvis + new Vector3(direction * 0.155f, -0.049f, 0.02f);
            // Read only after the foot rotation above, so the shin ends where the turned shoe's
            // anchor now is; InverseTransformPoint also removes the root's scale.
            Vector3 modelAnkle = model.InverseTransformPoint(ankle.position);
            // The knee tracks the toe through a moderate arc as the squat deepens.
            Vector3 knee = new(
                direction * (Mathf.Lerp(0.352f, 0.473f, depth) + 0.031f * weighted),
                Mathf.Lerp(-0.211f, -0.260f, depth) - 0.026f * weighted,
                Mathf.Lerp(0.046f, 0.223f, depth) + 0.038f * weighted);
            // Standing with no shift, the right knee lands at (0.352, -0.211, 0.046).
            PoseSegment(thigh, thighTop, knee, 0.24f);
            PoseSegment(shin, knee, modelAnkle, 0.166f);

            // The wrist rests beside the shin and serves as the arm's anchor.
            Vector3 waist = Vector3.Lerp(modelAnkle, knee, Mathf.Lerp(0.45f, 0.12f, depth) + 0.032f * weighted);
            // Waist is a point on the shin, 45% of the way from ankle to knee when standing and
            // 12% at full depth; Vector3.Lerp clamps the fraction after the weight term is added.
            Vector3 wristTarget = waist + new Vector3(direction * 0.029f,
                0.017f, 0.073f);
            wrist.localPosition = wristTarget;
            Vector3 modelShoulder = model.InverseTransformPoint(shoulder.position);
            Vector3 shoulderToWrist = wristTarget - modelShoulder;
            // The 0.001 floor keeps the division below finite when the shoulder and wrist
            // coincide.
            float reach = Mathf.Max(0.001f, shoulderToWrist.magnitude);
            // Two-bone solve between the shoulder and the wrist.
            Vector3 pull = shoulderToWrist / reach;
            // along is the distance from the shoulder to the elbow's foot on the shoulder-wrist
            // line, and across is the elbow's distance off it. While neither clamp bites, along² +
            // across² = 0.101123996 and (reach - along)² + across² = 0.094863996, so both arm
            // lengths stay fixed at any reach. Beyond that range across is 0, the elbow sits on
            // the line and the forearm capsule stretches to the wrist.
            float along = Mathf.Clamp((0.00626f + reach * reach) / (2f * reach), 0f, reach);
            float across = Mathf.Sqrt(Mathf.Max(0f, 0.101123996f - along * along));
            // The bend hint is made perpendicular to pull, which keeps the two distances above
            // exact; it points outward to this side and swings forward as depth rises.
            Vector3 elbowSide = Vector3.ProjectOnPlane(new Vector3(direction,
                -0.11f, Mathf.Lerp(-0.35f, 0.17f, depth) + 0.30f * weighted), pull).normalized;
            Vector3 elbow = modelShoulder + along * pull + across * elbowSide;
            PoseSegment(sleeve, modelShoulder, elbow, 0.203f);
            PoseSegment(forearm, elbow, wristTarget, 0.13f);
            // Point the hand between the forearm and the shin direction.
            Vector3 handAxis = Vector3.Slerp((wristTarget - elbow).normalized,
                (modelAnkle - knee).normalized, 0.65f);
            // Hand parts extend along the wrist's local -Y, so turning -Y onto handAxis points the
            // fingers 65% of the way from the forearm direction to the shin direction.
            wrist.localRotation = Quaternion.FromToRotation(Vector3.down, handAxis);
        }
    }

    internal static void Create(Transform parent, Shader gameShader, Vector3 scale, Texture2D plaque)
    {
        // Falls back to URP Lit, then Standard, when no game shader is given.
        Shader shader = gameShader ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        Material gold = Gold(shader, "HaiseT polished gold", new Color32(0xE7, 0xAD, 0x3B, 0xFF), 0.61f);
        Material highlight = Gold(shader, "HaiseT highlights", new Color32(0xFF, 0xCF, 0x64, 0xFF), 0.54f);
        Material darkGold = Gold(shader, "HaiseT darker gold", new Color32(0x9C, 0x69, 0x29, 0xFF), 0.52f);
        Material detail = Gold(shader, "HaiseT engraved detail", new Color32(0x48, 0x2B, 0x10, 0xFF), 0.35f);

        // Everything hangs under this root, so the scale passed in sizes the whole statue while
        // the pose numbers stay in unscaled model space.
        Transform root = Pivot(parent, "HaiseT gold model", Vector3.zero);
        root.localScale = scale;

        // A long low ellipse base with polished rims and a plaque border.
        Part(root, "Plinth", PrimitiveType.Cylinder, new Vector3(0f, -0.61f, 0.050f), new Vector3(1.06f, 0.055f, 0.89f), darkGold);
        Part(root, "Plinth bottom rim", PrimitiveType.Cylinder, new Vector3(0f, -0.658f, 0.050f), new Vector3(1.085f, 0.008f, 0.905f), gold);
        Part(root, "Plinth rim", PrimitiveType.Cylinder, new Vector3(0f, -0.552f, 0.050f), new Vector3(1.020f, 0.012f, 0.850f), highlight);
        Part(root, "Gold plaque border", PrimitiveType.Cube, new Vector3(0f, -0.610f, 0.478f), new Vector3(0.560f, 0.092f, 0.055f), highlight);

        if (plaque != null)
        {
            // Overrides Gold's 0.6 metallic with 0.18; the texture goes to _BaseMap when the
            // shader has it, otherwise to mainTexture.
            Material platter = Gold(shader, "HaiseT nameplate", Color.white, 0.26f);
            if (platter.HasProperty("_Metallic"))
            {
                platter.SetFloat("_Metallic", 0.18f);
            }

            if (platter.HasProperty("_BaseMap"))
            {
                platter.SetTexture("_BaseMap", plaque);
            }
            else
            {
                platter.mainTexture = plaque;
            }

            Transform platterPiece = Part(root, "HAISET DÍKY", PrimitiveType.Quad, new Vector3(0f, -0.610f, 0.507f), new Vector3(0.535f, 0.072f, 1f), platter);
            // Turned 180 degrees about Y so the quad's visible side faces +Z, just in front of the
            // plaque border.
            platterPiece.localRotation = Quaternion.Euler(0f, 180f, 0f);
        }

        // Hips and Spine both start at RaisedHips, and ApplySquat moves them together on every
        // pose.
        Transform hips = Part(root, "Hips", PrimitiveType.Cube, RaisedHips, new Vector3(0.49f, 0.27f, 0.36f), darkGold);

        Transform torso = Pivot(root, "Spine", RaisedHips);
        // The hoodie, hood and pocket are rigid children of the spine.
        Part(torso, "Hoodie", PrimitiveType.Cube, new Vector3(0f, 0.250f, 0.018f), new Vector3(0.630f, 0.670f, 0.340f), gold);
        Part(torso, "Folded hood", PrimitiveType.Cube, new Vector3(0f, 0.485f, -0.070f), new Vector3(0.340f, 0.290f, 0.200f), darkGold);
        Part(torso, "Pouch pocket", PrimitiveType.Cube, new Vector3(0f, 0.160f, 0.158f), new Vector3(0.310f, 0.130f, 0.066f), darkGold);

        // Runs twice, for side -1 (Left) and then +1 (Right); the names built here are the paths
        // FindLimb later looks up.
        for (int side = -1; side <= 1; side += 2)
        {
            string sideName = SideName(side);
            Transform leg = Pivot(root, sideName, Vector3.zero);
            // Thigh and shin start as unit capsules, and Apply positions and sizes them.
            Part(leg, "Thigh", PrimitiveType.Capsule, Vector3.zero, Vector3.one, darkGold);
            Part(leg, "Shin", PrimitiveType.Capsule, Vector3.zero, Vector3.one, darkGold);
            // The sneaker is built around a pivot at the planted toe, so the
            // sole keeps contact with the plinth while the foot pitches.
            Vector3 plantedToe = new(side * 0.405f, -0.491f, 0.140f);
            Quaternion toePitch = Quaternion.Euler(0f, side * 22f, 0f);
            Vector3 soleCentre = new(0f, -0.048f, 0.128f);
            // The sneaker is offset by -soleCentre inside the rotated foot, so at rest its origin
            // lands exactly on plantedToe. The rotation pivot sits soleCentre away, near the front
            // of the shoe's underside.
            Transform foot = Pivot(leg, "Planted toe", plantedToe + toePitch * soleCentre);
            foot.localRotation = toePitch;
            Transform sneaker = Pivot(foot, "Sneaker", -soleCentre);
            Vector3 ankleCentreInLeg = new(side * 0.394f, -0.466f, 0.080f);
            // Undoing toePitch places the anchor at ankleCentreInLeg in the rest pose; after that
            // it rides with the shoe as Apply re-rotates the foot.
            Pivot(sneaker, "Ankle anchor", Quaternion.Inverse(toePitch) * (ankleCentreInLeg - plantedToe));
            Part(sneaker, "Sole", PrimitiveType.Cube, new Vector3(0f, -0.024f, 0.020f), new Vector3(0.206f, 0.050f, 0.315f), highlight);
            Part(sneaker, "Upper", PrimitiveType.Cube, Vector3.zero, new Vector3(0.199f, 0.100f, 0.292f), gold);
            for (int front = 0; front < 2; front++)
            {
                Part(sneaker, "Lace", PrimitiveType.Cube, new Vector3(0f, 0.043f, 0.018f + 0.027f * front), new Vector3(0.090f, 0.016f, 0.019f), detail);
            }

            // Shoulders are children of the spine so they follow its tilt; the wrist, sleeve and
            // forearm sit under the leg pivot and are placed in model space by Apply.
            Pivot(torso, $"{sideName} shoulder", new Vector3(side * 0.255f, 0.430f, 0.015f));
            Transform wrist = Pivot(leg, "Wrist anchor", Vector3.zero);
            Part(leg, "Sleeve", PrimitiveType.Capsule, Vector3.zero, Vector3.one, gold);
            Part(leg, "Forearm", PrimitiveType.Capsule, Vector3.zero, Vector3.one, highlight);
            CreateHand(wrist, side, highlight);

            // Short cords hanging from the hood corners.
            Segment(torso, "Hoodie cord", new Vector3(side * 0.085f, 0.480f, 0.139f), new Vector3(side * 0.105f, 0.300f, 0.183f), 0.017f, highlight);
        }

        // The head is a child of the root, not the spine, so ApplySquat positions and turns it
        // separately.
        Transform head = Pivot(root, "Head pivot", Vector3.zero);
        SculptFace(head, highlight);
        Part(head, "Hair crown", PrimitiveType.Sphere, new Vector3(-0.006f, 0.191f, -0.036f), new Vector3(0.315f, 0.161f, 0.293f), darkGold);
        Part(head, "Beard under jaw", PrimitiveType.Sphere, new Vector3(0f, 0.007f, 0.064f), new Vector3(0.186f, 0.105f, 0.142f), darkGold);
        Part(head, "Nose", PrimitiveType.Sphere, new Vector3(0f, 0.091f, 0.128f), new Vector3(0.052f, 0.083f, 0.063f), highlight).localRotation = Quaternion.Euler(-14f, 0f, 0f);
        Part(head, "Lip line", PrimitiveType.Sphere, new Vector3(0f, 0.014f, 0.139f), new Vector3(0.087f, 0.013f, 0.016f), detail);

        for (int side = -1; side <= 1; side += 2)
        {
            Part(head, "Eye socket", PrimitiveType.Sphere, new Vector3(side * 0.059f, 0.113f, 0.103f), new Vector3(0.058f, 0.024f, 0.022f), detail);
            Part(head, "Eyelid", PrimitiveType.Sphere, new Vector3(side * 0.056f, 0.119f, 0.108f), new Vector3(0.060f, 0.012f, 0.024f), highlight);
            Part(head, "Brow", PrimitiveType.Sphere, new Vector3(side * 0.061f, 0.140f, 0.114f), new Vector3(0.064f, 0.018f, 0.026f), darkGold).localRotation = Quaternion.Euler(0f, 0f, side * 11f);
            Part(head, "Ear", PrimitiveType.Sphere, new Vector3(side * 0.141f, 0.088f, -0.012f), new Vector3(0.048f, 0.075f, 0.054f), gold);
        }

        // Seven tufts. central is the distance from tuft -1, so that tuft is the tallest, lowest
        // and most forward, and outer tufts are shorter, higher and set back. tuft % 3 == 0 picks
        // gold for tufts -3, 0 and 3.
        for (int tuft = -3; tuft <= 3; tuft++)
        {
            float central = Mathf.Abs(tuft + 1);
            Part(head, "Fringe", PrimitiveType.Sphere,
                new Vector3(tuft * 0.035f - 0.009f, 0.184f + 0.007f * central, 0.105f - 0.003f * central),
                new Vector3(0.058f, 0.141f - 0.012f * central, 0.072f),
                tuft % 3 == 0 ? gold : darkGold).localRotation = Quaternion.Euler(-12f, 0f, -29f + tuft * 7f);
        }

        // AddComponent already runs Awake, and so BindRig, when the root is active; the explicit
        // call covers an inactive root, and BindRig's early return makes a second call do nothing.
        root.gameObject.AddComponent<HaiseTModel>().BindRig();
    }

    /// <summary>
    /// X offsets use -side for the thumb and first two fingers and side for the rest, so the left
    /// and right hands mirror each other.
    /// </summary>
    private static void CreateHand(Transform wrist, int side, Material material)
    {
        // A compact palm with slim finger capsules extending along the wrist's
        // local -Y.
        Part(wrist, "Palm", PrimitiveType.Sphere, new Vector3(-side * 0.013f, -0.026f, 0.016f), new Vector3(0.110f, 0.105f, 0.083f), material);
        Segment(wrist, "Thumb", new Vector3(-side * 0.042f, -0.028f, 0.023f), new Vector3(-side * 0.074f, -0.060f, 0.034f), 0.021f, material);
        Segment(wrist, "Index finger", new Vector3(-side * 0.043f, -0.056f, 0.025f), new Vector3(-side * 0.051f, -0.112f, 0.035f), 0.018f, material);
        Segment(wrist, "Middle finger", new Vector3(-side * 0.023f, -0.061f, 0.023f), new Vector3(-side * 0.025f, -0.121f, 0.031f), 0.019f, material);
        Segment(wrist, "Ring finger", new Vector3(side * 0.001f, -0.061f, 0.020f), new Vector3(side * 0.004f, -0.112f, 0.030f), 0.018f, material);
        Segment(wrist, "Little finger", new Vector3(side * 0.023f, -0.052f, 0.016f), new Vector3(side * 0.031f, -0.094f, 0.027f), 0.016f, material);
    }

    private static string SideName(int side) => side < 0 ? "Left" : "Right";

    private void Awake()
    {
        BindRig();
    }

    /// <summary>
    /// upper must be found before FindLimb, which looks up the shoulders under it; the closing
    /// ApplySquat(0, 0) puts every segment into the standing pose.
    /// </summary>
    private void BindRig()
    {
        if (limbs != null)
        {
            return;
        }

        hips = RequireChild(transform, "Hips");
        upper = RequireChild(transform, "Spine");
        head = RequireChild(transform, "Head pivot");
        limbs = new[] { FindLimb(-1), FindLimb(1) };
        ApplySquat(0f, 0f);
    }

    private LimbRig FindLimb(int side)
    {
        string sideName = SideName(side);
        Transform leg = RequireChild(transform, sideName);
        Transform foot = RequireChild(leg, "Planted toe");
        return new LimbRig(side, RequireChild(upper, $"{sideName} shoulder"), RequireChild(leg, "Wrist anchor"), RequireChild(leg, "Sleeve"), RequireChild(leg, "Forearm"), RequireChild(leg, "Thigh"), RequireChild(leg, "Shin"), foot, RequireChild(foot, "Sneaker/Ankle anchor"));
    }

    private static Transform RequireChild(Transform root, string path)
    {
        // If any part is renamed in Create, binding fails here with an InvalidOperationException
        // naming the missing path, instead of leaving a null transform.
        return root.Find(path) ?? throw new InvalidOperationException($"HaiseT: kloub {root.name}/{path} chybí.");
    }

    /// <summary>
    /// depth 0 stands and 1 is the full squat, while weightShift is left unclamped. The spine is
    /// posed before the limbs because each limb reads the world position of a shoulder mounted on
    /// it.
    /// </summary>
    internal void ApplySquat(float depth, float weightShift)
    {
        // The pelvis, torso and head share the same downward axis; the weight
        // shift adds a slight sideways lean.
        Vector3 pelvis = Vector3.Lerp(RaisedHips, LoweredHips, depth) + Vector3.right * (0.068f * weightShift);
        Vector3 shoulders = Vector3.Lerp(RaisedShoulders, LoweredShoulders, depth) + new Vector3(0.038f * weightShift, 0f, 0.025f * Mathf.Abs(weightShift));
        // Standing, shoulders minus pelvis is (0, 0.03, 0.49), so the axis points almost along +Z;
        // at full depth it is (0, 0.33, 0.44).
        Vector3 axis = (shoulders - pelvis).normalized;
        Vector3 screenRight = Quaternion.Euler(0f, 0f, -7f * weightShift) * Vector3.right;
        hips.localPosition = pelvis;
        hips.localRotation = Quaternion.Euler(0f, 7f * weightShift, -4f * weightShift);
        upper.localPosition = pelvis;
        // Forward is screenRight × axis, which is perpendicular to axis, so the spine's local +Y
        // lies on the pelvis-to-shoulders line; screenRight tilts 7 degrees about Z per unit of
        // shift.
        upper.localRotation = Quaternion.LookRotation(Vector3.Cross(screenRight, axis), axis);
        head.localPosition = shoulders + new Vector3(0.012f, 0.022f, 0.118f - 0.022f * depth);
        // Head pitch runs from 16 down to -8 degrees as depth goes from 0 to 1.
        head.localRotation = Quaternion.Euler(Mathf.Lerp(16f, -8f, depth), 3f + 9f * weightShift, 6f * weightShift);

        foreach (LimbRig limb in limbs)
        {
            limb.Apply(transform, pelvis, depth, weightShift);
        }
    }

    /// <summary>
    /// Builds the face as a mesh revolved from elliptical rings, which avoids
    /// sharp primitive corners.
    /// </summary>
    private static void SculptFace(Transform head, Material material)
    {
        // Each ring is (height, half-width in x, z centre, half-depth in z); the last ring shrinks
        // almost to a point to close the top.
        Vector4[] rings =
        {
            new(-0.074f, 0.014f, 0.034f, 0.024f),
            new(-0.043f, 0.072f, 0.017f, 0.091f),
            new(0f, 0.101f, 0.003f, 0.113f),
            new(0.052f, 0.129f, -0.008f, 0.128f),
            new(0.103f, 0.135f, -0.018f, 0.132f),
            new(0.155f, 0.136f, -0.021f, 0.135f),
            new(0.211f, 0.118f, -0.025f, 0.118f),
            new(0.25f, 0.069f, -0.033f, 0.083f),
            new(0.266f, 0.001f, -0.034f, 0.001f),
        };
        const int lobes = 24;
        // 9 rings × 24 lobes give 216 vertices, and 8 bands × 24 quads × 6 indices give 1152
        // triangle indices.
        Vector3[] vertices = new Vector3[rings.Length * lobes];
        int[] triangles = new int[(rings.Length - 1) * lobes * 6];
        for (int ring = 0; ring < rings.Length; ring++)
        {
            for (int lobe = 0; lobe < lobes; lobe++)
            {
                float angle = lobe * Mathf.PI * 2f / lobes;
                Vector4 r = rings[ring];
                int vertex = ring * lobes + lobe;
                vertices[vertex] = new Vector3(r.y * Mathf.Sin(angle), r.x, r.z + r.w * Mathf.Cos(angle));
                // The last ring gets vertices but starts no band, since no ring lies above it.
                if (ring == rings.Length - 1)
                {
                    continue;
                }

                // The modulo wraps lobe 23 back to 0 to close the seam; o = vertex * 6 gives each
                // quad six slots of its own, because only rings below the last reach this point.
                int next = ring * lobes + ((lobe + 1) % lobes);
                int o = vertex * 6;
                triangles[o] = vertex; triangles[o + 1] = next; triangles[o + 2] = vertex + lobes;
                triangles[o + 3] = next; triangles[o + 4] = next + lobes; triangles[o + 5] = vertex + lobes;
            }
        }

        Mesh mesh = new() { name = "HaiseT sculpted face", vertices = vertices, triangles = triangles };
        // Normals depend on the triangles, so both recalculations must come after the triangle
        // assignment.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        Transform joined = Pivot(head, "Sculpted face", Vector3.zero);
        joined.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        joined.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    private static Material Gold(Shader shader, string name, Color32 color, float shine)
    {
        // Each property is set only if the shader has it, so one call serves both URP Lit
        // (_Smoothness) and Standard (_Glossiness); metallic is fixed at 0.6.
        Material material = new(shader) { name = name, color = color };
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.6f);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", shine);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", shine);
        return material;
    }

    private static Transform Pivot(Transform parent, string name, Vector3 position)
    {
        // Copies the parent's layer so every pivot shares the statue's layer.
        GameObject pivot = new(name) { layer = parent.gameObject.layer };
        pivot.transform.SetParent(parent, false);
        pivot.transform.localPosition = position;
        return pivot.transform;
    }

    private static Transform Part(Transform parent, string name, PrimitiveType shape, Vector3 position, Vector3 scale, Material material)
    {
        GameObject part = GameObject.CreatePrimitive(shape);
        // DestroyImmediate removes the collider at once rather than at frame end, so the parts
        // carry no collider even during the frame that builds them.
        DestroyImmediate(part.GetComponent<Collider>());
        part.name = name;
        part.layer = parent.gameObject.layer;
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position;
        part.transform.localScale = scale;
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
        return part.transform;
    }

    /// <summary>
    /// A capsule primitive is one axis of unit height in Unity. Orient its
    /// actual local axis with the arm/finger direction so fingers are real,
    /// slightly curled capsules instead of flat primitive boxes.
    /// </summary>
    private static void Segment(Transform parent, string name, Vector3 start, Vector3 end, float diameter, Material material)
    {
        PoseSegment(Part(parent, name, PrimitiveType.Capsule, Vector3.zero, Vector3.one, material), start, end, diameter);
    }

    /// <summary>
    /// Unity's capsule is 2 units tall at unit scale, so a y scale of (length + diameter) / 2 makes
    /// it overhang each end by one radius. For example, a 0.3 span with diameter 0.24 gives a y
    /// scale of 0.27. FromToRotation then turns the capsule's long Y axis onto the span.
    /// </summary>
    private static void PoseSegment(Transform limb, Vector3 start, Vector3 end, float diameter)
    {
        Vector3 span = end - start;
        limb.localPosition = (start + end) * 0.5f;
        limb.localScale = new Vector3(diameter, (span.magnitude + diameter) * 0.5f, diameter);
        limb.localRotation = Quaternion.FromToRotation(Vector3.up, span);
    }
}

/// <summary>
/// Plays one timed squat of the model for each Thank call and holds the last pose between calls.
/// </summary>
public sealed class HaiseTStatue : MonoBehaviour
{
    private HaiseTModel model;
    private AudioSource speaking;
    private float squatStarted;
    private float depthAtGrab;
    private float shiftAtGrab;
    private float depth;
    private float shift;
    private bool squatting;
    private const float SquatDuration = 1.42f;
    /// <summary>
    /// The depth curve is keyed in seconds: two dips, to 1 at 0.34 s and to 0.94 at 0.88 s, with
    /// the last key at SquatDuration so the motion ends standing.
    /// </summary>
    private static readonly AnimationCurve Squats = new(
        new Keyframe(0f, 0f), new Keyframe(0.34f, 1f), new Keyframe(0.61f, 0f),
        new Keyframe(0.88f, 0.94f), new Keyframe(1.42f, 0f));

    private void Awake()
    {
        // includeInactive finds the model even under inactive children, and a statue without one
        // fails at once.
        model = GetComponentInChildren<HaiseTModel>(true)
            ?? throw new InvalidOperationException("HaiseT: model ve vyvolané sošce chybí.");
    }

    private void Update()
    {
        if (!squatting) return;
        // Capped so the final frame evaluates exactly at the end of the curve.
        float elapsed = Mathf.Min(Time.time - squatStarted, SquatDuration);
        // settle rises from 0 to 1 over the first 0.17 s, blending from the pose captured in Thank
        // to the curve so an interrupted squat does not snap.
        float settle = Mathf.SmoothStep(0f, 1f, elapsed / 0.17f);
        float phase = elapsed / SquatDuration * Mathf.PI;
        // swing = sin(2φ)·sin(φ) is zero at the start, middle and end, positive in the first half
        // and negative in the second; at φ = π/4 (about 0.355 s) it is 0.707, leaning toward +x.
        float swing = Mathf.Sin(phase * 2f) * Mathf.Sin(phase);
        depth = Mathf.Lerp(depthAtGrab, Squats.Evaluate(elapsed), settle);
        shift = Mathf.Lerp(shiftAtGrab, swing, settle);
        model.ApplySquat(depth, shift);
        // Stops after the frame that reaches SquatDuration, leaving depth and shift at that final
        // pose.
        squatting = elapsed < SquatDuration;
    }

    /// <summary>
    /// A call mid-squat is allowed: the current depth and shift become the blend start, and any
    /// clip still held in speaking is stopped before a new one is requested.
    /// </summary>
    internal void Thank()
    {
        depthAtGrab = depth;
        shiftAtGrab = shift;
        squatStarted = Time.time;
        squatting = true;
        if (speaking != null)
        {
            speaking.Stop();
        }
        speaking = Plugin.PlayHaiseTClip(transform);
    }
}
