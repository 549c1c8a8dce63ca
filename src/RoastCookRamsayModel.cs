/*
 * Builds the roast plate and its separate dumpling and cabbage pieces from lathed shapes, and lets
 * broken valuables scatter spawned pieces. Each shape is tagged with a Finish, and Create turns
 * each finish into a lit material taken from the matching Palette row. ValuableSpill spawns a
 * valuable prefab and, when its rigidbody is dynamic, gives it an instant velocity and spin.
 */
using UnityEngine;

namespace TalriDor;

internal static class RoastPlateModel
{
    /// <summary>
    /// Create indexes Palette by each member's integer value, so members and Palette rows must stay
    /// in the same order and count.
    /// </summary>
    private enum Finish
    {
        Porcelain,
        Rim,
        Bread,
        Crumb,
        Gravy,
        Roast,
        Crust,
        Cabbage,
        Fold,
        Parsley,
    }

    private static readonly (Color32 colour, float gloss)[] Palette =
    {
        (new(239, 239, 226, 255), .62f),
        (new(37, 83, 117, 255), .59f),
        (new(244, 218, 164, 255), .19f),
        (new(195, 156, 100, 255), .15f),
        (new(109, 49, 18, 255), .53f),
        (new(169, 86, 37, 255), .34f),
        (new(96, 43, 21, 255), .37f),
        (new(178, 139, 62, 255), .43f),
        (new(224, 179, 93, 255), .41f),
        (new(71, 105, 39, 255), .29f),
    };

    /// <summary>
    /// Both profiles span heights −1 to 1 and end at radius .01. Rounded bulges out to its widest
    /// point at −.28, while Slice keeps straight sides between −.68 and .68.
    /// </summary>
    private static readonly (float radius, float height)[] Rounded = { (.01f, -1f), (.66f, -.78f), (1f, -.28f), (.93f, .55f), (.63f, .92f), (.01f, 1f) };
    private static readonly (float radius, float height)[] Slice = { (.01f, -.94f), (.89f, -1f), (1f, -.68f), (1f, .68f), (.87f, 1f), (.01f, 1f) };

    internal static void Create(Transform parent, Shader shader, RoastFood food)
    {
        var model = new ValuableGeometry<Finish>();
        // Any other RoastFood value adds no shapes and still attaches an empty model.
        switch (food)
        {
            case RoastFood.Plate: DrawPlate(model); break;
            case RoastFood.Dumpling: AddDumpling(model, Vector3.up * .019f, Quaternion.identity); break;
            case RoastFood.Cabbage: AddCabbage(model, Vector3.zero); break;
        }

        var lit = shader ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        // The callback builds a material from the Palette row at the finish's integer value and
        // names it after that finish.
        model.Attach(parent, food.ToString(), finish =>
        {
            var (colour, gloss) = Palette[(int)finish];
            return ValuableMaterials.Lit(lit, finish.ToString(), colour, gloss);
        });
    }

    private static void DrawPlate(ValuableGeometry<Finish> model)
    {
        // The porcelain profile runs out from the centre to the lip at .26, then back inward
        // across the upper surface.
        model.Shape(Finish.Porcelain, Vector3.zero, Vector3.one, Quaternion.identity,
            new[] { (.001f, -.035f), (.13f, -.035f), (.172f, -.030f), (.221f, -.013f), (.257f, .005f), (.260f, .016f),
                    (.253f, .022f), (.227f, .020f), (.184f, .001f), (.145f, -.004f), (.001f, -.004f) }, 64);
        model.Shape(Finish.Rim, Vector3.zero, Vector3.one, Quaternion.identity, new[] { (.255f, .0215f), (.248f, .0221f), (.242f, .0218f) }, 64);
        model.Shape(Finish.Rim, Vector3.zero, Vector3.one, Quaternion.identity, new[] { (.234f, .021f), (.231f, .021f) }, 64);
        model.Shape(Finish.Gravy, new(.054f, .005f, -.052f), new(.120f, .009f, .108f), Quaternion.identity, Rounded, 24, .1f, 1.1f);

        AddCabbage(model, new(-.094f, 0f, -.034f));
        AddDumpling(model, new(-.066f, .032f, .100f), Quaternion.Euler(25f, -19f, -12f));
        AddDumpling(model, new(.025f, .043f, .119f), Quaternion.Euler(31f, 22f, -7f));
        AddDumpling(model, new(.104f, .042f, .083f), Quaternion.Euler(38f, 38f, 7f));

        var positions = new[] { new Vector3(.023f, .033f, -.088f), new Vector3(.108f, .037f, -.067f),
            new Vector3(.049f, .039f, -.018f), new Vector3(.103f, .030f, -.127f) };
        for (var index = 0; index < positions.Length; index++)
        {
            var rotation = Quaternion.Euler(8f * index, 29f * index, 7f);
            // Each roast slice gets a thinner crust shape .025 above it, using the same rotation
            // so the two stay aligned.
            model.Shape(Finish.Roast, positions[index], new(.048f, .033f, .037f), rotation, Rounded, 9, .18f, index);
            model.Shape(Finish.Crust, positions[index] + Vector3.up * .025f, new(.039f, .010f, .027f), rotation, Rounded, 9, .21f, index + .9f);
        }

        for (var index = 0; index < 7; index++)
        {
            var angle = 45f * index;
            var direction = Quaternion.Euler(0f, angle, 0f) * new Vector3(.014f, 0f, .007f);
            model.Shape(Finish.Parsley, new Vector3(-.007f, .064f, .019f) + direction, new(.013f, .004f, .006f),
                Quaternion.Euler(6f, angle, 12f), Rounded, 8, .2f, index);
        }
    }

    private static void AddDumpling(ValuableGeometry<Finish> model, Vector3 center, Quaternion rotation)
    {
        model.Shape(Finish.Bread, center, new(.070f, .022f, .055f), rotation, Slice, 24, .055f);
        // The fixed seed gives every dumpling the same crumb layout.
        var noise = new System.Random(481);
        for (var step = 0; step < 21; step++)
        {
            // Stepping 2.4 rad per crumb spirals the crumbs around the top. The square root of a
            // uniform value spreads them evenly by area, out to .78 of the bread's half-axes.
            var angle = step * 2.4f;
            var distance = Mathf.Sqrt((float)noise.NextDouble()) * .78f;
            var scale = .0009f + .0013f * (float)noise.NextDouble();
            // Height .0219 sits just under the bread's .022 vertical size, placing the crumbs on
            // its top face.
            var local = new Vector3(.070f * distance * Mathf.Cos(angle), .0219f, .055f * distance * Mathf.Sin(angle));
            model.Shape(Finish.Crumb, center + rotation * local, new(scale, .00045f, scale * .73f), rotation, Rounded, 5);
        }
    }

    private static void AddCabbage(ValuableGeometry<Finish> model, Vector3 center)
    {
        model.Shape(Finish.Cabbage, center + Vector3.up * .016f, new(.078f, .022f, .067f), Quaternion.identity, Rounded, 17, .16f);
        // The fixed seed makes every cabbage identical.
        var noise = new System.Random(958);
        for (var index = 0; index < 29; index++)
        {
            // A 137.5° step with radius sqrt(index/29) spreads the leaves in a spiral. Their
            // height falls from .039 at the centre to about .017 at the edge, plus up to .007 of
            // noise.
            var angle = index * 137.5f;
            var distance = Mathf.Sqrt(index / 29f);
            var local = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * (.059f * distance);
            local.y = .039f - distance * .022f + (float)noise.NextDouble() * .007f;
            var rotation = Quaternion.Euler(10f + index % 4 * 13f, angle + 50f, (index % 3) * 11f);
            var scale = new Vector3(.021f + (float)noise.NextDouble() * .013f, .0048f, .008f);
            // Every third leaf uses the Cabbage colour; the rest use Fold.
            model.Shape(index % 3 == 0 ? Finish.Cabbage : Finish.Fold, center + local, scale, rotation, Rounded, 9, .22f, index);
        }
    }
}

internal static class ValuableSpill
{
    internal static void Drop(PrefabRef prefab, Vector3 position, Quaternion rotation, Vector3 velocity)
    {
        var item = REPOLib.Modules.Valuables.SpawnValuable(prefab, position, rotation);
        // When the spawn returns null or the body is kinematic, the item stays where it was
        // spawned.
        if (item != null && item.TryGetComponent<Rigidbody>(out var body) && !body.isKinematic)
        {
            body.AddForce(velocity, ForceMode.VelocityChange);
            // The spin axis is the spawn rotation's right axis, so the tumble follows the outward
            // direction the caller chose.
            body.AddTorque(rotation * Vector3.right * 2f, ForceMode.VelocityChange);
        }
    }
}
