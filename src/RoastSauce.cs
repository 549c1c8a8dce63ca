/*
 * Leaves a procedural sauce stain on whatever surface lies near an impact point. Mark finds a
 * surface with up to three raycast strategies and lazily builds two materials that every stain
 * shares. It then creates a child object on the hit collider, and Draw gives it a two-submesh
 * mesh: one large puddle and ten droplets, with each vertex projected back onto the collider. The
 * shared materials live until DisposeMaterials destroys them, while each stain destroys its own
 * mesh.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using Random = System.Random;

namespace TalriDor;

internal sealed class RoastSauce : MonoBehaviour
{
    /// <summary>
    /// Six axis directions that TryNearContact probes around the contact point.
    /// </summary>
    private static readonly Vector3[] ProbeDirections =
    {
        Vector3.down,
        Vector3.up,
        Vector3.forward,
        Vector3.back,
        Vector3.right,
        Vector3.left
    };

    /// <summary>
    /// Shared by all stains and null until the first successful Mark. Index 0 colours the puddle
    /// submesh and index 1 the droplets.
    /// </summary>
    private static Material[] materials;
    private Mesh mesh;

    internal static void Mark(Transform brokenPlate, Vector3 center, Vector3 contact)
    {
        var direction = contact - center;

        // Tries three strategies in order: a ray from the center through the contact, reaching
        // 0.22 past it; short probes around the contact; then a ray cast down 1.65 from 0.12 above
        // the contact. If all three miss, no stain is made.
        if (!TrySurface(brokenPlate, center, direction, direction.magnitude + 0.22f, out var surface) &&
            !TryNearContact(brokenPlate, contact, out surface) &&
            !TrySurface(brokenPlate, contact + Vector3.up * 0.12f, Vector3.down, 1.65f, out surface))
            return;

        materials ??= CreateMaterials();

        // CreateMaterials returns null when no shader is found, so the field stays null and the
        // next Mark tries again.
        if (materials == null)
            return;

        var stain = new GameObject("CeskeItems – skvrna od omáčky");
        // The stain is parented to the collider, which makes it move with that object. Draw builds
        // its vertices in the stain's local space.
        stain.transform.SetParent(surface.collider.transform, false);
        stain.AddComponent<RoastSauce>().Draw(surface, stain.transform);
    }

    /// <summary>
    /// Each probe starts 0.12 behind the point and casts 0.24 along its direction, covering ±0.12
    /// on that axis. Of all the hits, it keeps the one with the smallest squared distance to the
    /// point.
    /// </summary>
    private static bool TryNearContact(Transform plate, Vector3 point, out RaycastHit surface)
    {
        surface = default;
        var best = float.PositiveInfinity;

        foreach (var probe in ProbeDirections)
            if (TrySurface(plate, point - probe * 0.12f, probe, 0.24f, out var hit))
            {
                var distance = (hit.point - point).sqrMagnitude;

                if (distance >= best)
                    continue;

                best = distance;
                surface = hit;
            }

        return surface.collider != null;
    }

    /// <summary>
    /// Finds the nearest hit that belongs neither to the plate's own hierarchy nor to a player
    /// avatar, ignoring triggers. RaycastAll does not sort its results, so the minimum is tracked
    /// by hand. Starting closest past the cast distance lets the first valid hit be accepted.
    /// </summary>
    private static bool TrySurface(Transform plate, Vector3 origin, Vector3 direction, float distance, out RaycastHit surface)
    {
        surface = default;
        // Rejects a zero direction, such as a contact that equals the center.
        if (direction.sqrMagnitude < 0.0001f)
            return false;

        var closest = distance + 1f;

        foreach (var hit in Physics.RaycastAll(origin, direction.normalized, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.distance >= closest || hit.collider.transform.IsChildOf(plate) ||
                hit.collider.GetComponentInParent<PlayerAvatar>() != null)
                continue;

            closest = hit.distance;
            surface = hit;
        }

        return surface.collider != null;
    }

    private void Draw(RaycastHit surface, Transform stain)
    {
        var normal = surface.normal;
        // For near-vertical normals (|y| > 0.88), crossing with up would be almost degenerate, so
        // forward is used instead. Tangent and bitangent then span the surface plane.
        var tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) > 0.88f ? Vector3.forward : Vector3.up).normalized;
        var bitangent = Vector3.Cross(normal, tangent);
        var vertices = new List<Vector3>();
        var primary = new List<int>();
        var droplets = new List<int>();
        // The fixed seed gives every stain the same shape.
        var random = new Random(6205);

        // The main puddle is a 0.21 by 0.14 ellipse with 24 sides, whose rim radius varies by up
        // to ±30%.
        Puddle(surface.point, 0.21f, 0.14f, 24, 0.30f, primary);

        for (var index = 0; index < 10; index++)
        {
            // Steps of 2.4 radians spread the ten droplets around the puddle. They sit 0.17 to
            // 0.32 out, are 0.012 to 0.041 wide, and are 0.64 times as tall as they are wide.
            var angle = 2.4f * index;
            var distance = 0.17f + 0.15f * (float)random.NextDouble();
            var size = 0.012f + 0.029f * (float)random.NextDouble();
            var offset = (tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle)) * distance;
            Puddle(surface.point + offset, size, size * 0.64f, 9, 0.22f, droplets);
        }

        // The submesh order matches the order of the materials array.
        mesh = new Mesh { name = "Skvrna od omáčky" };
        mesh.SetVertices(vertices);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(primary, 0);
        mesh.SetTriangles(droplets, 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        stain.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = stain.gameObject.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = true;
        renderer.sharedMaterials = materials;

        // Builds a triangle fan around the projected center. If the center fails to project, the
        // whole puddle is skipped. A rim point that fails falls back to the apex and leaves a
        // degenerate triangle. With 9 sides, the last triangle is start, start+9, start+1, which
        // closes the fan.
        void Puddle(Vector3 center, float width, float height, int sides, float irregularity, List<int> triangles)
        {
            if (!Project(center, out var apex))
                return;

            var start = vertices.Count;
            vertices.Add(apex);

            for (var index = 0; index < sides; index++)
            {
                var angle = Mathf.PI * 2f * index / sides;
                var distance = 1f + ((float)random.NextDouble() * 2f - 1f) * irregularity;
                var point = center + (tangent * (Mathf.Cos(angle) * width) + bitangent * (Mathf.Sin(angle) * height)) * distance;
                vertices.Add(Project(point, out var projected) ? projected : apex);
            }

            for (var index = 0; index < sides; index++)
            {
                triangles.Add(start);
                triangles.Add(start + 1 + index);
                triangles.Add(start + 1 + (index + 1) % sides);
            }
        }

        bool Project(Vector3 point, out Vector3 projected)
        {
            // The ray starts 0.055 above the point and travels 0.11, so it only finds surface
            // within 0.055 on either side. Faces whose normal is more than about 59° off (dot ≤
            // 0.52) are refused. Hits are lifted 0.003 along the normal so the stain sits just
            // above the surface.
            var ray = new Ray(point + normal * 0.055f, -normal);

            if (surface.collider.Raycast(ray, out var hit, 0.11f) && Vector3.Dot(normal, hit.normal) > 0.52f)
            {
                projected = stain.InverseTransformPoint(hit.point + hit.normal * 0.003f);
                return true;
            }

            projected = default;
            return false;
        }
    }

    private static Material[] CreateMaterials()
    {
        // Prefers URP Lit, then Standard, and returns null if neither exists.
        var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");

        if (shader == null)
            return null;

        return new[]
        {
            ValuableMaterials.Lit(shader, "Tmavá omáčka", new Color32(0x68, 0x31, 0x12, 0xff), 0.61f),
            ValuableMaterials.Lit(shader, "Kapky omáčky", new Color32(0x84, 0x42, 0x1a, 0xff), 0.52f)
        };
    }

    /// <summary>
    /// Destroys the shared materials and clears the field, so the next Mark builds new ones.
    /// </summary>
    internal static void DisposeMaterials()
    {
        if (materials == null)
            return;

        foreach (var material in materials)
            Destroy(material);

        materials = null;
    }
    /// <summary>
    /// Each stain owns its own mesh and frees it here.
    /// </summary>
    private void OnDestroy()
    {
        if (mesh != null)
            Destroy(mesh);
    }
}
