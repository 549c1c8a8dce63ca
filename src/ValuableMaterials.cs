/*
 * Creates a named lit material with a colour, writing the smoothness to whichever URP or Standard
 * property the shader exposes.
 */
using UnityEngine;

namespace TalriDor;

internal static class ValuableMaterials
{
    internal static Material Lit(Shader shader, string name, Color color, float smoothness)
    {
        var material = new Material(shader) { name = name, color = color };

        if (material.HasProperty("_Smoothness"))
            material.SetFloat("_Smoothness", smoothness);
        if (material.HasProperty("_Glossiness"))
            material.SetFloat("_Glossiness", smoothness);

        return material;
    }
}
