/*
 * Accumulates surfaces of revolution in one shared vertex list, grouping their triangles by an
 * enum finish. Attach turns everything added so far into a single mesh, with one submesh and one
 * material per finish used.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TalriDor;

internal sealed class ValuableGeometry<TFinish> where TFinish : struct, Enum
{
    private readonly List<Vector3> vertices = new();
    private readonly Dictionary<TFinish, List<int>> faces = new();

    /// <summary>
    /// Each profile entry becomes a ring of sides vertices, scaled per axis by size, rotated and
    /// offset, and consecutive rings are joined by quads. The radius wobbles by 1 +
    /// irregularity·sin(3·angle + phase + 0.5·row), which gives three lobes. Vertices are shared
    /// within a shape, so its normals come out smooth. The seam closes through the modulo, and no
    /// caps are made. A profile with fewer than two entries adds vertices but no triangles.
    /// </summary>
    internal void Shape(TFinish finish, Vector3 center, Vector3 size, Quaternion rotation,
        (float Radius, float Height)[] profile, int sides = 48, float irregularity = 0f, float phase = 0f)
    {
        if (!faces.TryGetValue(finish, out var trianglesForFinish))
            faces[finish] = trianglesForFinish = new List<int>();

        var firstVertex = vertices.Count;

        for (var row = 0; row < profile.Length; row++)
            for (var column = 0; column < sides; column++)
            {
                var (planarRadius, rimHeight) = profile[row];
                var angle = column * Mathf.PI * 2f / sides;
                var wobble = 1f + irregularity * Mathf.Sin(3f * angle + phase + .5f * row);
                var local = new Vector3(planarRadius * wobble * Mathf.Cos(angle), rimHeight,
                        planarRadius * wobble * Mathf.Sin(angle));
                vertices.Add(center + rotation * Vector3.Scale(local, size));
            }

        for (var row = 0; row < profile.Length - 1; row++)
            for (var column = 0; column < sides; column++)
            {
                var lower = firstVertex + row * sides + column;
                var upper = firstVertex + row * sides + (column + 1) % sides;
                trianglesForFinish.Add(lower);
                trianglesForFinish.Add(lower + sides);
                trianglesForFinish.Add(upper + sides);
                trianglesForFinish.Add(lower);
                trianglesForFinish.Add(upper + sides);
                trianglesForFinish.Add(upper);
            }
    }

    internal void Attach(Transform parent, string name, Func<TFinish, Material> createMaterial)
    {
        var holder = new GameObject(name) { layer = parent.gameObject.layer };
        holder.transform.SetParent(parent, false);

        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.subMeshCount = faces.Count;
        var materials = new Material[faces.Count];
        var index = 0;

        // Submesh order follows the dictionary's enumeration, and each material goes at the same
        // index as its submesh.
        foreach (var (finish, quality) in faces)
        {
            mesh.SetTriangles(quality, index);
            materials[index] = createMaterial(finish);
            index++;
        }

        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
        holder.AddComponent<MeshRenderer>().sharedMaterials = materials;
    }
}
