/*
 * Tracks where a roast plate was last hit, marks a sauce splash near that point once, and spills
 * three dumplings and one cabbage once, as networked valuables.
 */
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace TalriDor;

public sealed class RoastPlate : MonoBehaviour
{
    [SerializeField] private string dumplingPath = "";
    [SerializeField] private string cabbagePath = "";
    private bool spilled, marked;
    private Vector3 latestContact;
    private float contactTime = float.NegativeInfinity;

    internal void Bind(string dumpling, string cabbage)
    {
        dumplingPath = dumpling;
        cabbagePath = cabbage;
    }

    internal void RecordContact(Vector3 point)
    {
        latestContact = point;
        contactTime = Time.time;
    }

    internal void ShowSpill()
    {
        if (marked) return;
        marked = true;
        var plate = transform.position;
        // A contact counts only if it was recorded within .75 s. Otherwise the splash and sounds
        // fall back to the plate's centre.
        var side = Time.time - contactTime <= .75f ? latestContact : plate;
        RoastSauce.Mark(transform, plate, side);
        Plugin.PlayItemClip(18, side, null, .52f, 7f);
        Plugin.PlayItemClip(19, side + transform.right * .11f, null, .44f, 7f);
    }

    internal void Spill()
    {
        // Both prefabs must resolve first; otherwise spilled stays false and a later call can try
        // again.
        if (spilled || !NetworkPrefabs.TryGetNetworkPrefabRef(dumplingPath, out var dumpling) ||
            !NetworkPrefabs.TryGetNetworkPrefabRef(cabbagePath, out var cabbage)) return;
        spilled = true;
        var origin = transform.position;
        var plateYaw = transform.eulerAngles.y;
        for (var index = 0; index < 4; index++)
        {
            var rotation = Quaternion.Euler(0f, plateYaw + index * 90f, 0f);
            var outward = rotation * Vector3.forward;
            // Pieces go out at 90° steps from the plate's yaw. Index 3, the cabbage, starts
            // highest at .255 m, above the dumplings at .18, .205 and .23.
            var position = origin + outward * .14f + Vector3.up * (.18f + index * .025f);
            ValuableSpill.Drop(index < 3 ? dumpling : cabbage, position, rotation, outward * .8f + Vector3.up * .55f);
        }
    }
}
