/*
 * Builds a procedural scaled cone as a child of the given parent: seven staggered rows of
 * diamond-shaped scales around a tapered central spindle. A fixed seed, 419, assigns each scale to
 * one of four brown submeshes, so the shape and colours are identical on every call. The core goes
 * into submesh 0. AddFace gives every triangle its own three vertices, so RecalculateNormals
 * produces flat-shaded facets. Each call creates fresh materials from the given shader or from a
 * fallback.
 */
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace TalriDor;

internal static class SiskaModel
{
    /// <summary>
    /// Each colour gets one submesh and one material, and its count sizes both the faces and
    /// materials arrays.
    /// </summary>
    private static readonly Color32[] Browns =
    {
        new(0x4f, 0x2d, 0x1c, 0xff),
        new(0x69, 0x3d, 0x23, 0xff),
        new(0x84, 0x51, 0x31, 0xff),
        new(0x99, 0x63, 0x3c, 0xff)
    };

    internal static void Create(Transform parent, Shader shader)
    {
        var holder = new GameObject("Siska model") { layer = parent.gameObject.layer };
        holder.transform.SetParent(parent, false);

        var mesh = new Mesh { name = "Siska od Goga" };
        var vertices = new List<Vector3>();
        var faces = new List<int>[Browns.Length];

        for (var index = 0; index < faces.Length; index++)
            faces[index] = new List<int>();

        var random = new Random(419);

        for (var row = 0; row < 7; row++)
        {
            // t runs from 0 to 1 and y from -0.109 to 0.118. The radius 0.043 +
            // 0.043·sin(π·t^0.57) is 0.043 at the bottom, peaks at 0.086 near t ≈ 0.3, and returns
            // to 0.043 at the top.
            var t = row / 6f;
            var y = Mathf.Lerp(-0.109f, 0.118f, t);
            var radius = 0.043f + 0.043f * Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.57f));
            // Rows 0–4 carry ten scales each, and the two top rows carry seven.
            var count = row < 5 ? 10 : 7;

            for (var column = 0; column < count; column++)
            {
                // Odd rows are shifted by half a column so the scales interleave.
                var angle = (column + 0.5f * (row % 2)) * (Mathf.PI * 2f / count);
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var tangent = Vector3.Cross(Vector3.up, outward);
                var center = outward * radius + Vector3.up * y;
                // Scale half-width is radius·2.85/count, so row 0 gives 0.043·2.85/10 ≈ 0.0123.
                // Height shrinks from 0.026 to 0.019 going up.
                AddScale(vertices, faces[random.Next(Browns.Length)], center, outward, tangent, radius * 2.85f / count,
                    Mathf.Lerp(0.026f, 0.019f, t));
            }
        }

        AddCore(vertices, faces[0]);
        mesh.SetVertices(vertices);
        mesh.subMeshCount = faces.Length;

        for (var index = 0; index < faces.Length; index++)
            mesh.SetTriangles(faces[index], index);

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;

        var renderShader = shader ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        var materials = new Material[Browns.Length];

        for (var index = 0; index < materials.Length; index++)
        {
            var material = new Material(renderShader) { name = $"Siska scale {index}" };
            material.color = Browns[index];

            // Sets both smoothness names, "_Smoothness" for URP and "_Glossiness" for Standard,
            // whichever the shader has.
            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness", 0.13f);
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", 0.13f);

            materials[index] = material;
        }

        var renderer = holder.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
    }

    /// <summary>
    /// Four triangles meet at a midpoint pushed 0.016 outward and raised. The bottom tip is tucked
    /// 0.014 inward and the top pushed 0.011 outward, so neighbouring rows overlap like shingles.
    /// </summary>
    private static void AddScale(List<Vector3> vertices, List<int> triangles, Vector3 center, Vector3 radial,
        Vector3 tangent, float width, float height)
    {
        var bottom = center - Vector3.up * height - radial * 0.014f;
        var left = center - tangent * width + Vector3.up * height * 0.10f;
        var top = center + Vector3.up * height + radial * 0.011f;
        var right = center + tangent * width + Vector3.up * height * 0.10f;
        var midpoint = center + radial * 0.016f + Vector3.up * height * 0.26f;

        AddFace(vertices, triangles, bottom, midpoint, left);
        AddFace(vertices, triangles, left, midpoint, top);
        AddFace(vertices, triangles, top, midpoint, right);
        AddFace(vertices, triangles, right, midpoint, bottom);
    }

    /// <summary>
    /// Lathes a 12-sided spindle through six rings from -0.15 to 0.15. The ring radii taper to
    /// 0.008 and 0.003 at the ends, and no caps are added.
    /// </summary>
    private static void AddCore(List<Vector3> vertices, List<int> triangles)
    {
        float[] heights = { -0.15f, -0.09f, -0.025f, 0.045f, 0.105f, 0.15f };
        float[] radii = { 0.008f, 0.049f, 0.068f, 0.065f, 0.037f, 0.003f };

        for (var segment = 0; segment < heights.Length - 1; segment++)
            for (var face = 0; face < 12; face++)
            {
                var firstAngle = face * Mathf.PI * 2f / 12f;
                var secondAngle = (face + 1) * Mathf.PI * 2f / 12f;
                var a = RingPoint(firstAngle, radii[segment], heights[segment]);
                var b = RingPoint(secondAngle, radii[segment], heights[segment]);
                var c = RingPoint(firstAngle, radii[segment + 1], heights[segment + 1]);
                var d = RingPoint(secondAngle, radii[segment + 1], heights[segment + 1]);
                AddFace(vertices, triangles, a, c, d);
                AddFace(vertices, triangles, a, d, b);
            }
    }

    private static Vector3 RingPoint(float angle, float radius, float height) =>
        new(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);

    private static void AddFace(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b,
        Vector3 c)
    {
        var firstVertex = vertices.Count;
        vertices.Add(a);
        vertices.Add(b);
        vertices.Add(c);
        triangles.Add(firstVertex);
        triangles.Add(firstVertex + 1);
        triangles.Add(firstVertex + 2);
    }
}
