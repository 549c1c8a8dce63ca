/*
 * Three loosely related pieces live here. PaintingLoadLog scans a BepInEx log and reports whether,
 * in the most recent session, the CustomPaintings loader loaded at least one image right after
 * naming one of the given directories. MemeCollectibleModels builds three procedural meshes (a
 * sign, a banknote and a cracked mug) by adding points and faces to a Surface and then turning it
 * into a mesh object. PonyMusicEmitter runs every frame on an EnemySnatcher and plays two looping
 * 3D tracks at the enemy's position, crossfading between them by whether it sees a player. In
 * multiplayer only the master client computes that visibility and shares it through a Photon room
 * property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using loaforcsSoundAPI.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;
namespace TalriDor
{
    /// <summary>
    /// Each log line is checked for a session-start marker before anything else, so a loader result
    /// from an earlier session in the same file cannot carry over into the latest one.
    /// </summary>
    internal static class PaintingLoadLog
    {
        // Bind the success only to the completion markers of *our* directory
        // within the current BepInEx session.
        internal static bool ConfirmsLoad(TextReader log, IEnumerable<string> directories)
        {
            // Directories are compared in normalized form and case-insensitively, so a path with
            // backslashes, quotes or a trailing slash still matches the one the loader logged.
            var trusted = new HashSet<string>(
                directories.Select(Normalize),
                StringComparer.OrdinalIgnoreCase);

            // trustedRun is true while the latest "Loading images from:" line named a trusted
            // directory. loaded latches true once any "Loaded image #" line appears during such a
            // run.
            bool trustedRun = false, loaded = false;
            string line;
            while ((line = log.ReadLine()) != null)
            {
                if (line.Contains("BepInEx] BepInEx ", StringComparison.Ordinal)
                    || line.Contains(
                        "BepInEx] Chainloader started",
                        StringComparison.Ordinal))
                {
                    // A new BepInEx banner or chainloader start clears both flags, so only the
                    // last session in the log decides the result.
                    trustedRun = loaded = false;
                }

                const string loaderTag = "CustomPaintings.CP_Loader]";
                // The session reset above has already run, so lines without the loader tag only
                // need to be skipped here.
                int loader = line.IndexOf(loaderTag, StringComparison.Ordinal);
                if (loader < 0)
                    continue;

                string message = line.Substring(
                    loader + loaderTag.Length).TrimStart();
                const string prefix = "Loading images from:";
                // Each new loading line re-evaluates trustedRun, so images loaded from an
                // untrusted folder are ignored. A loaded flag that is already true stays true.
                if (message.StartsWith(prefix, StringComparison.Ordinal))
                    trustedRun = trusted.Contains(
                        Normalize(message.Substring(prefix.Length)));
                else if (trustedRun
                    && message.StartsWith("Loaded image #", StringComparison.Ordinal))
                    loaded = true;
            }
            // An empty log, or one where no trusted run loaded an image, returns false.
            return loaded;
        }

        /// <summary>
        /// For example, the input `  "C:\Mods\Paint\"  ` is trimmed to `"C:\Mods\Paint\"`, unquoted
        /// to `C:\Mods\Paint\`, converted to `C:/Mods/Paint/`, and ends as `C:/Mods/Paint`.
        /// </summary>
        private static string Normalize(string directory) =>
            directory.Trim().Trim('"').Replace('\\', '/').TrimEnd('/');
    }

    /// <summary>
    /// Each public builder creates a mesh object, plus any extra cube parts, as children of parent.
    /// Each object uses parent's layer and has no collider.
    /// </summary>
    internal static class MemeCollectibleModels
    {
        /// <summary>
        /// Builds a 0.028-thick plate shaped as a rectangle with rounded corners. Submesh 0 is the
        /// printed front and submesh 1 is the back and the edge; both use the aluminium material.
        /// </summary>
        internal static void CreateSign(Transform parent, Shader shader, Texture2D texture)
        {
            var litShader = ResolveShader(shader);
            var face = Printed(litShader, "Gbely face", texture, .48f);
            var backing = ValuableMaterials.Lit(litShader, "Aluminum backing",
                new Color32(91, 101, 109, 255), .42f);
            // _Metallic is set only when the resolved shader has that property, so shaders without
            // it still work.
            if (backing.HasProperty("_Metallic")) backing.SetFloat("_Metallic", .68f);

            var surface = new Surface(2);
            // 36 is 4 corners times 9 arc points, which exactly fills both arrays in the loop
            // below.
            int segments = 36;
            var front = new int[segments];
            var back = new int[segments];
            int frontCenter = surface.Point(new Vector3(0f,0f,.014f), new Vector2(.5f, .492f));
            int backCenter = surface.Point(new Vector3(0f,0f,-.014f), Vector2.one * .5f);

            // Corners in order: ring 0 at (+x,+y), ring 1 at (-x,+y), ring 2 at (-x,-y), ring 3 at
            // (+x,-y). Each sweeps a quarter circle of radius 0.057, so the outline runs
            // counter-clockwise.
            for (int ring = 0; ring < 4; ring++)
            {
                float ax = ((ring == 0 || ring == 3) ? 1f : -1f) * .413f;
                float ay = (ring < 2 ? 1f : -1f) * .173f;
                for (int i = 0; i < 9; i++)
                {
                    int k = ring * 9 + i;
                    float angle = (ring + i / 8f) * Mathf.PI * .5f;
                    float x = ax + Mathf.Cos(angle) * .057f;
                    float y = ay + Mathf.Sin(angle) * .057f;
                    // For example, x = 0.47 (right edge) gives u = 0 and x = -0.47 gives u = 1. y
                    // = ±0.23 maps to v = 0.817 and v = 0.166, so only that band of the texture is
                    // shown.
                    var uv = new Vector2(.5f - x / .94f, Mathf.Lerp(.166f, .817f, y / .46f + .5f));
                    front[k] = surface.Point(new Vector3(x,y,.014f), uv);
                    back[k] = surface.Point(new Vector3(x,y,-.014f), uv);
                }
            }
            // The front fan and the back fan are wound in opposite orders so each faces outward.
            // The index wraps so the last outline point joins the first.
            for (int i = 0; i < front.Length; i++)
            {
                int next = (i + 1) % front.Length;
                surface.Triangle(0, frontCenter, front[i], front[next]);
                surface.Triangle(1, backCenter, back[next], back[i]);
                // The edge uses Panel, which adds its own vertices, so RecalculateNormals does not
                // blend the edge normals into the face normals.
                surface.Panel(1, surface.Position(front[i]), surface.Position(back[i]),
                    surface.Position(back[next]), surface.Position(front[next]));
            }
            // The material order must match the submesh indices: the face for submesh 0 and the
            // backing for submesh 1.
            surface.Attach(parent, "Cedule Gbely", face, backing);

            // side takes only the values -1 and 1, placing two cube rails at y = ±0.13 just behind
            // the plate.
            for (int side = -1; side <= 1; side += 2)
                AddBlock(parent, "Rear mounting rail", new Vector3(0f, side * .13f, -.024f),
                    new Vector3(.76f, .034f, .019f), backing);
        }

        /// <summary>
        /// Builds two 23×9 vertex grids 0.0014 apart in z, one for each side of the note. Both are
        /// in one submesh and share the printed material.
        /// </summary>
        internal static void CreateBanknote(Transform parent, Shader shader, Texture2D texture)
        {
            var note = Printed(ResolveShader(shader), "100 CZK meme print", texture, .13f);
            var surface = new Surface(1);
            for (int side = 0; side < 2; side++)
            {
                // first is the base vertex index of this side's grid. The quad indices below are
                // offsets from it.
                int first = surface.Count;
                for (int row = 0; row <= 8; row++)
                for (int column = 0; column <= 22; column++)
                {
                    float t = column / 22f;
                    float y = row / 8f;
                    // The sine adds a lengthwise ripple. The squared term bends only the last 35%
                    // of the note, in opposite directions above and below its middle line. At t =
                    // 1 and y = 1 the bend is 0.5 × 0.012 = 0.006.
                    float wave = Mathf.Sin(t * Mathf.PI * 2f - .65f) * .0075f;
                    float parabola = Mathf.Pow(Mathf.Max(0f, t - .65f) / .35f, 2f) * (y - .5f) * .012f;
                    // On side 0, u runs backwards along the note, so each side shows the print the
                    // right way round from its own side.
                    float z = side == 0 ? 1f - t : t;
                    var uv = new Vector2(Mathf.Lerp(.054f, .946f, z), Mathf.Lerp(.282f, .718f, y));
                    surface.Point(new Vector3((t - .5f) * .35f, (y - .5f) * .171f,
                        wave + parabola + (side == 0 ? .0007f : -.0007f)), uv);
                    // Quads are only added from points that are not on the last row or column.
                    // Indices are row-major with 23 columns: row 0, column 0 gives a = first, b =
                    // first+1, c = first+23 and d = first+24. c and d are added later in the loop,
                    // which works because faces are only read in Attach.
                    if (row < 8 && column < 22)
                    {
                        int a = first + row * 23 + column, b = a + 1,
                            c = a + 23, d = c + 1;
                        // The second side is wound the other way so it faces the opposite
                        // direction.
                        surface.Quad(0, a, b, d, c, side != 0);
                    }
                }
            }
            surface.Attach(parent, "MGFitmanova stovka", note);
        }

        /// <summary>
        /// Submesh 0 is the printed outer wall, 1 is the glaze (inside, floor, intact rim and
        /// handle) and 2 is the chipped break surface. Steps 0 and 120 share a position but differ
        /// in u, which makes a texture seam.
        /// </summary>
        internal static void CreateMug(Transform parent, Shader shader, Texture2D texture)
        {
            var litShader = ResolveShader(shader);
            var yarn = Printed(litShader, "Yarn motif", texture, .51f);
            var glaze = ValuableMaterials.Lit(litShader, "Porcelain glaze",
                new Color32(234, 228, 217, 255), .51f);
            var chipped = ValuableMaterials.Lit(litShader, "Chipped porcelain",
                new Color32(221, 208, 192, 255), .24f);
            var mug = new Surface(3);

            int steps = 120;
            var outer = new int[4, steps + 1]; var rimTop = new int[steps + 1];
            var rimRing = new int[steps + 1];
            for (int step = 0; step <= steps; step++)
            {
                // Sweeps from -π to π. body mirrors it, and the break and the print are both laid
                // out along body.
                float radians = ((2 * step / (float)steps) - 1f) * Mathf.PI;
                float body = -radians;
                // lowerPhase is 0 outside body ∈ (-0.94, 1.02) and rises to 1 at body = -0.43. For
                // example, body = -0.94 gives shape 0 and height 0.142 (the intact rim), while
                // body = -0.43 gives shape 1 and height ≈ -0.029. This cuts a deep notch into the
                // rim.
                float lowerPhase = Mathf.Clamp01(
                    body < -.43f ? (body + .94f) / .51f : (1.02f - body) / 1.45f);
                float shape = Mathf.Pow(lowerPhase, .49f);
                float height = .142f - shape * (.171f
                    + .003f * Mathf.Sin(step * 2.71f)
                    + .002f * Mathf.Cos(step * 1.33f));
                // The radius jitter and the height noise are both scaled by shape, so the intact
                // rim stays perfectly round.
                float radius = .121f + shape * .0011f * Mathf.Sin(step * 1.63f);
                var radial = new Vector3(Mathf.Sin(radians), 0f, Mathf.Cos(radians));
                // u spans about 0.033 to 0.969 over the full turn.
                float u = .501f + body * .149f;

                // Four outer rings from the base up to the (possibly broken) top edge. v comes
                // from height, so the print stays undistorted vertically.
                outer[0, step] = MugWallPoint(mug, radial, .105f, -.139f, u);
                outer[1, step] = MugWallPoint(mug, radial, .113f, -.134f, u);
                outer[2, step] = MugWallPoint(mug, radial, .116f, -.121f, u);
                outer[3, step] = MugWallPoint(mug, radial, radius, height, u);
                // rimRing and rimTop bound the inner wall, from the inner floor at y = -0.124 up
                // to just inside the top edge. They are not printed, so their UVs are zero.
                rimRing[step] = mug.Point(radial * .104f + Vector3.up * -.124f, Vector2.zero);
                rimTop[step] = mug.Point(radial * (radius - .008f) + Vector3.up
                    * (height - .001f), Vector2.zero);
            }

            int bottomCenter = mug.Point(Vector3.up * -.139f, Vector2.zero);
            int bottomRim = mug.Point(Vector3.up * -.124f, Vector2.zero);
            for (int step = 0; step < steps; step++)
            {
                int next = step + 1;
                for (int ring = 0; ring < outer.GetLength(0) - 1; ring++)
                    mug.Quad(0, outer[ring, step], outer[ring, next],
                        outer[ring + 1, next], outer[ring + 1, step]);
                mug.Quad(1, rimRing[step], rimTop[step], rimTop[next], rimRing[next]);

                var a = mug.Position(outer[3, step]);
                var b = mug.Position(outer[3, next]);
                // The intact rim sits at 0.142, so any top quad dipping below 0.14 lies in the
                // break and gets the chipped material.
                bool exposedSide = Mathf.Min(a.y, b.y) < .14f;
                mug.Panel(exposedSide ? 2 : 1, a, b, mug.Position(rimTop[next]),
                    mug.Position(rimTop[step]));
                // These two fans close the outer underside and the inner floor.
                mug.Triangle(1, bottomCenter, outer[0, next], outer[0, step]);
                mug.Triangle(1, bottomRim, rimRing[step], rimRing[next]);
            }
            AddHandle(mug);
            mug.Attach(parent, "Prasklý hrníček", yarn, glaze, chipped);
        }

        /// <summary>
        /// Maps height linearly to v: -0.139 gives 0.173, and 0.142 gives 0.173 + 0.281 × 2.0996 ≈
        /// 0.763.
        /// </summary>
        private static int MugWallPoint(Surface cup, Vector3 radial, float radius,
            float height, float printU)
        {
            float v = .173f + (height + .139f) * 2.0996442f;
            return cup.Point(radial * radius + Vector3.up * height, new Vector2(printU, v));
        }

        /// <summary>
        /// Sweeps 31 elliptical cross-sections of 12 points along an arc on the -x side, then joins
        /// neighbouring sections into a tube. No end caps are added.
        /// </summary>
        private static void AddHandle(Surface cup)
        {
            // Points are added in section order, so index = firstProfile + segment × sides + side.
            int firstProfile = cup.Count;
            const int segments = 30, sides = 12;
            for (int segment = 0; segment <= segments; segment++)
            {
                float angle = Mathf.Lerp(-1.76f, 1.76f, segment / (float)segments);
                var normal = new Vector3(-Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                var pivot = new Vector3(-.113f + normal.x * .098f,
                    Mathf.Sin(angle) * .096f + .011f, 0f);
                for (int side = 0; side < sides; side++)
                {
                    float theta = Mathf.PI * 2f * side / sides;
                    var offset = normal * (Mathf.Cos(theta) * .018f)
                        + Vector3.forward * (Mathf.Sin(theta) * .019f);
                    cup.Point(pivot + offset, Vector2.zero);
                }
            }
            for (int segment = 0; segment < segments; segment++)
            for (int side = 0; side < sides; side++)
            {
                int a = firstProfile + segment * sides + side;
                // The modulo wraps the last side back to side 0, closing each ring of the tube.
                int b = firstProfile + segment * sides + (side + 1) % sides;
                // a + sides is the same side on the next section. reverse flips the winding so the
                // tube faces outward.
                cup.Quad(1, a, a + sides, b + sides, b, true);
            }
        }

        /// <summary>
        /// Falls back to URP Lit, then to Standard. Shader.Find returns null if neither exists.
        /// </summary>
        internal static Shader ResolveShader(Shader shader)
        {
            return shader
                ?? Shader.Find("Universal Render Pipeline/Lit")
                ?? Shader.Find("Standard");
        }

        /// <summary>
        /// The tint is white so the texture shows unaltered. _BaseMap is also set because URP Lit
        /// reads its texture from there rather than from mainTexture alone.
        /// </summary>
        internal static Material Printed(Shader shader, string name, Texture2D texture, float gloss)
        {
            var material = ValuableMaterials.Lit(shader, name, Color.white, gloss);
            material.mainTexture = texture;
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            return material;
        }

        private static void AddBlock(Transform parent, string name, Vector3 position,
            Vector3 size, Material material)
        {
            var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // DestroyImmediate removes the collider at once instead of at the end of the frame, so
            // the rail is visual only.
            Object.DestroyImmediate(block.GetComponent<Collider>());
            block.name = name;
            block.layer = parent.gameObject.layer;
            block.transform.SetParent(parent, false);
            block.transform.localPosition = position;
            block.transform.localScale = size;
            block.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Collects vertices, UVs and one index list per submesh. The index returned by Point is
        /// what Triangle, Quad and fans refer to.
        /// </summary>
        internal sealed class Surface
        {
            private readonly List<Vector3> vertices = new();
            private readonly List<Vector2> uv = new();
            private readonly List<int>[] faces;
            internal int Count => vertices.Count;

            internal Surface(int materials)
            {
                faces = new List<int>[materials];
                for (int i = 0; i < materials; i++) faces[i] = new List<int>();
            }

            internal int Point(Vector3 position, Vector2 texturePoint)
            {
                vertices.Add(position);
                uv.Add(texturePoint);
                return vertices.Count - 1;
            }

            internal Vector3 Position(int index) => vertices[index];

            internal void Triangle(int material, int a, int b, int c)
            {
                faces[material].Add(a);
                faces[material].Add(b);
                faces[material].Add(c);
            }

            /// <summary>
            /// Takes a,b,c,d in perimeter order and splits along a–c. reverse gives (a,c,b) and
            /// (a,d,c), which flips the facing.
            /// </summary>
            internal void Quad(int material, int a, int b, int c, int d, bool reverse = false)
            {
                Triangle(material, a, reverse ? c : b, reverse ? b : c);
                Triangle(material, a, reverse ? d : c, reverse ? c : d);
            }

            /// <summary>
            /// Adds four fresh vertices with zero UVs, so this quad never shares normals with its
            /// neighbours. That gives a hard edge.
            /// </summary>
            internal void Panel(int material, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                Quad(material, Point(a, Vector2.zero), Point(b, Vector2.zero),
                    Point(c, Vector2.zero), Point(d, Vector2.zero));
            }

            /// <summary>
            /// Each call creates a new object and mesh. Materials are assigned in submesh order.
            /// </summary>
            internal void Attach(Transform parent, string name, params Material[] materials)
            {
                var root = new GameObject(name) { layer = parent.gameObject.layer };
                root.transform.SetParent(parent, false);
                var mesh = new Mesh { name = name };
                mesh.SetVertices(vertices);
                mesh.SetUVs(0, uv);
                // subMeshCount is set before SetTriangles so each submesh index exists when it is
                // filled.
                mesh.subMeshCount = faces.Length;
                for (int i = 0; i < faces.Length; i++) mesh.SetTriangles(faces[i], i);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                root.AddComponent<MeshRenderer>().sharedMaterials = materials;
            }
        }
    }

    /// <summary>
    /// Each LateUpdate checks whether the enemy is present and spawned, places a child emitter at
    /// its body, and crossfades from the classic track to the remix while it sees a player.
    /// </summary>
    internal sealed class PonyMusicEmitter : MonoBehaviour
    {
        private const float TransitionSeconds = .2f;
        private const float MusicVolume = .55f;
        private const float FullVolumeDistance = 3f;
        private const float HearingDistance = 14f;
        /// <summary>
        /// Harmony field and method accessors give typed access to the game's members named here.
        /// They are resolved once when the class is initialized.
        /// </summary>
        private static readonly AccessTools.FieldRef<Enemy, EnemyParent> Parent =
            AccessTools.FieldRefAccess<Enemy, EnemyParent>("EnemyParent");
        private static readonly AccessTools.FieldRef<EnemyParent, bool> Spawned =
            AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");
        private static readonly AccessTools.FieldRef<Enemy, EnemyRigidbody> EnemyBody =
            AccessTools.FieldRefAccess<Enemy, EnemyRigidbody>("Rigidbody");
        private static readonly AccessTools.FieldRef<EnemyRigidbody, Rigidbody> Body =
            AccessTools.FieldRefAccess<EnemyRigidbody, Rigidbody>("rb");
        private static readonly Func<EnemySnatcher, bool> PlayerTargetVisible =
            AccessTools.MethodDelegate<Func<EnemySnatcher, bool>>(
                AccessTools.DeclaredMethod(typeof(EnemySnatcher), "PlayerTargetVisible"));

        private EnemySnatcher pony;
        private PhotonView view;
        private Transform emitter;
        private AudioSource classicSource, remixSource;
        /// <summary>
        /// remixMix ranges from 0 (classic only) to 1 (remix only).
        /// </summary>
        private float remixMix;
        /// <summary>
        /// The room and value last written as the room property, so unchanged values are not sent
        /// again.
        /// </summary>
        private Room publishedRoom;
        private bool? publishedVisibility;
        private int visibilityViewId;
        private string visibilityKey;
        /// <summary>
        /// Set true each frame the music runs, and false by StopMusic.
        /// </summary>
        internal bool HandlesMusic { get; private set; }

        private void Awake()
        {
            pony = GetComponent<EnemySnatcher>();
            view = GetComponent<PhotonView>();
        }

        private void OnDisable()
        {
            Stop();
        }

        private void LateUpdate()
        {
            Enemy enemy = pony.enemy;
            // The Ahead and NotInView states, a missing enemy, a disabled component or an
            // unspawned parent all stop the music and clear the published visibility.
            bool state = enemy != null && pony.isActiveAndEnabled
                && pony.currentState != EnemySnatcher.State.Ahead
                && pony.currentState != EnemySnatcher.State.NotInView;
            EnemyParent parent = state ? Parent(enemy) : null;
            state = parent != null && Spawned(parent);
            if (!state) { Stop(); return; }
            // Called before the track check, so the master keeps publishing visibility even when
            // no tracks are loaded.
            bool sees = SeesPlayer();
            var tracks = Plugin.ActivePonyTracks;
            if (tracks.Item1 == null || tracks.Item2 == null) { StopMusic(); return; }
            if (emitter == null) CreateEmitter();
            HandlesMusic = true;
            EnemyRigidbody body = EnemyBody(enemy);
            Rigidbody rigidbody = body != null ? Body(body) : null;
            emitter.position = rigidbody != null ? rigidbody.worldCenterOfMass
                : (enemy.CenterTransform != null ? enemy.CenterTransform.position
                : pony.transform.position);
            // Repeated role switches retarget instead of restarting, while the
            // crossfade endpoints remain exactly one clean track each.
            remixMix = Mathf.MoveTowards(remixMix, sees ? 1f : 0f,
                Time.deltaTime / TransitionSeconds);
            // The two tracks never overlap. At remixMix 0.25 the classic gain is 0.5 and the remix
            // gain 0; at 0.75 the remix gain is 0.5.
            if (remixMix < .5f)
            {
                PlayTrack(remixSource, tracks.Item2, 0f);
                PlayTrack(classicSource, tracks.Item1, 1f - 2f * remixMix);
            }
            else
            {
                PlayTrack(classicSource, tracks.Item1, 0);
                PlayTrack(remixSource, tracks.Item2, 2f * remixMix - 1);
            }
        }

        private bool SeesPlayer()
        {
            // The listed states count as not seeing anyone. Every other state allows a visibility
            // check.
            bool local = pony.currentState switch
            {
                EnemySnatcher.State.Spawn or EnemySnatcher.State.Idle
                    or EnemySnatcher.State.Roam or EnemySnatcher.State.Investigate
                    or EnemySnatcher.State.Leave or EnemySnatcher.State.Stun
                    or EnemySnatcher.State.StunEnd or EnemySnatcher.State.Despawn
                    or EnemySnatcher.State.Return
                    or EnemySnatcher.State.Rage or EnemySnatcher.State.RageListen
                => false,
                _ => true
            };
            if (!SemiFunc.IsMultiplayer())
                return local && EnemyDirector.instance != null
                    && PlayerTargetVisible(pony);

            Room room = PhotonNetwork.CurrentRoom;
            // A missing room or an unassigned ViewID of 0 means visibility is treated as false.
            if (room == null || view == null || view.ViewID == 0)
                return false;
            // The property key is tied to the view ID. When the ID changes, the cache is cleared
            // so the next value is written again.
            if (visibilityViewId != view.ViewID)
            {
                visibilityViewId = view.ViewID;
                visibilityKey = $"cz.miveno.ponyVisible.{visibilityViewId}";
                publishedVisibility = null;
            }

            // Clients read the master's value. A missing or non-bool property reads as false.
            // Clearing the cache means this client writes again if it becomes master.
            if (!PhotonNetwork.IsMasterClient)
            {
                publishedVisibility = null;
                if (!local)
                    return false;
                return room.CustomProperties[visibilityKey] is true;
            }

            bool visible = local && EnemyDirector.instance != null
                && PlayerTargetVisible(pony);
            PublishVisibility(visible);
            return visible;
        }

        private void PublishVisibility(bool visible)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if ((!PhotonNetwork.IsMasterClient) || room == null || visibilityKey == null
                || (ReferenceEquals(publishedRoom, room) && publishedVisibility == visible))
                return;

            // A false value is only written when the room or the cache currently holds true. For
            // example, an enemy that was never visible does not send a property, but still caches
            // false for this room.
            bool write = visible
                || room.CustomProperties[visibilityKey] is true
                || (ReferenceEquals(publishedRoom, room) && publishedVisibility == true);
            // If the write is rejected, the cache is left unchanged so the next frame tries again.
            if (write && !room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
                {
                    { visibilityKey, visible }
                }))
                return;
            publishedRoom = room;
            publishedVisibility = visible;
        }

        /// <summary>
        /// The emitter is a child of the enemy, so both sources move and are destroyed with it.
        /// </summary>
        private void CreateEmitter()
        {
            var owner = new GameObject("Pony spatial music");
            owner.transform.SetParent(transform, false);
            emitter = owner.transform;
            classicSource = CreateSource(owner);
            remixSource = CreateSource(owner);
        }

        /// <summary>
        /// A fully 3D, looping source with linear rolloff: full volume within 3 units, silent at
        /// 14, with no Doppler effect. It also sets DisableReplacing in the loaforcsSoundAPI data
        /// for the source.
        /// </summary>
        private static AudioSource CreateSource(GameObject root)
        {
            var source = root.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = true;
            source.spatialBlend = 1;
            source.dopplerLevel = 0;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = FullVolumeDistance;
            source.maxDistance = HearingDistance;
            source.volume = 0;
            AudioSourceAdditionalData.GetOrCreate(source).DisableReplacing = true;
            return source;
        }

        private static void PlayTrack(AudioSource source, AudioClip clip, float gain)
        {
            source.volume = MusicVolume * gain;
            // A near-zero gain pauses the track rather than stopping it, so the faded-out track
            // keeps its place.
            if (gain <= .001f) { if (source.isPlaying) source.Pause(); return; }
            if (AudioManager.instance != null)
                source.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            if (source.clip != clip) source.clip = clip;
            // UnPause resumes a paused track. If the source was never started, Play starts it from
            // the beginning. Nothing starts while the audio listener is paused.
            if (!source.isPlaying && !AudioListener.pause)
            {
                source.UnPause();
                if (!source.isPlaying) source.Play();
            }
        }

        private void Stop()
        {
            // Clears the shared flag before stopping, so clients do not keep playing the remix.
            PublishVisibility(false);
            StopMusic();
        }

        private void StopMusic()
        {
            HandlesMusic = false;
            // Resetting remixMix means the next start begins on the classic track. Stop, unlike
            // Pause, rewinds both sources.
            remixMix = 0;
            if (classicSource != null) classicSource.Stop();
            if (remixSource != null) remixSource.Stop();
        }
    }
}
