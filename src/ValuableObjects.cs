/*
 * Gives spoken lines to several valuables and builds the procedural meshes for a jar of teeth and
 * a single tooth. In CeskeGrabVoice, the master client or singleplayer host decides when to speak,
 * either on a timer or on a grab. It sends the clip index to every client by RPC, and Play then
 * ignores any index outside the object's kind. FlyGunJarModel assembles outlines into a
 * ValuableGeometry and attaches it with a material per finish. FlyGunJar.Spill drops ToothCount
 * tooth prefabs in a ring around the jar, at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.SceneManagement;

namespace TalriDor
{
    public sealed class CeskeGrabVoice : MonoBehaviour
    {
        private enum VoiceKind { Teeth, RoastPlate, Mug, Banknote }
        [SerializeField]
        private VoiceKind kind;
        private PhotonView view;
        private PhysGrabObject banknote;
        private List<PhysGrabber> banknoteHolders;
        private AudioSource speaking;
        private int currentClip = -1;
        private int previousLine = -1;
        private bool broken;
        private float nextLine;
        private const float BanknoteInterval = 60f;
        /// <summary>
        /// Each kind has a grab clip (random) and a block of idle lines from first to
        /// first+count-1. For example, Mug grabs with clip 20 and idles on 21 through 46. Teeth
        /// falls to the default: grab clip 10 and no idle lines.
        /// </summary>
        private (int random, int first, int count) Lines => kind switch
        {
            VoiceKind.RoastPlate => (9, 11, 7),
            VoiceKind.Mug => (20, 21, 26),
            VoiceKind.Banknote => (47, 48, 1),
            _ => (10, 0, 0)
        };
        /// <summary>
        /// These must run before Start, because Start reads kind to choose between banknote grab
        /// tracking and a random first idle delay.
        /// </summary>
        internal void ConfigurePlate() => kind = VoiceKind.RoastPlate;
        internal void ConfigureMug() => kind = VoiceKind.Mug;
        internal void ConfigureBanknote() => kind = VoiceKind.Banknote;
        private void Start()
        {
            view = GetComponent<PhotonView>();
            // Refreshing the cache lets the view find this component's PunRPC method if the
            // component was added after the view built its cache.
            view.RefreshRpcMonoBehaviourCache();
            if (kind == VoiceKind.Banknote)
            {
                banknote = GetComponent<PhysGrabObject>();
                banknoteHolders = new List<PhysGrabber>();
            }
            else
                nextLine = Time.time + UnityEngine.Random.Range(8f, 17f);
        }
        private void Update()
        {
            // Teeth never speak from Update, and clients other than the master only play what the
            // RPC tells them.
            if (kind == VoiceKind.Teeth || broken || !SemiFunc.IsMasterClientOrSingleplayer())
                return;
            // Grab polling runs before the level check, so banknote pickups are caught even before
            // generation finishes.
            if (banknote != null && banknoteHolders != null)
                CheckBanknoteGrab(banknote.playerGrabbing, banknoteHolders);
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
                return;
            if (kind == VoiceKind.Banknote)
            {
                // A banknote's Start never sets nextLine, so zero marks the first generated frame
                // and delays the first line by a full interval.
                if (nextLine == 0) nextLine = Time.time + BanknoteInterval;
                // When the time is up but a voice is still playing, nextLine is left unchanged, so
                // this retries every frame until the voice ends.
                if (Time.time < nextLine || speaking != null && speaking.isPlaying) return;
                nextLine = Time.time + BanknoteInterval;
                SendClip(48);
                return;
            }
            if (Time.time < nextLine) return;
            // The timer is reset before the playing check, so an idle line skipped because a voice
            // was busy waits a fresh 12 to 25 seconds.
            nextLine = Time.time + UnityEngine.Random.Range(12f, 25f);
            if (speaking != null && speaking.isPlaying) return;
            var l = Lines;
            var line = UnityEngine.Random.Range(0, previousLine < 0 ? l.count : l.count - 1);
            if (previousLine >= 0 && line >= previousLine) line++;
            previousLine = line;
            SendClip(l.first + line);
        }
        internal void Grab()
        {
            // Banknotes ignore this call because their grabs are detected by polling
            // playerGrabbing in Update.
            if (kind != VoiceKind.Banknote) PlayGrabClip();
        }
        // Change detection also catches a pickup after momentary non-grab state.
        private void CheckBanknoteGrab(List<PhysGrabber> holders, List<PhysGrabber> known)
        {
            // With no holders the known set is emptied, so the next holder counts as a fresh grab.
            if (holders == null || holders.Count == 0)
            {
                known.Clear();
                return;
            }
            // Removes holders that let go or were destroyed, so they count as new if they grab
            // again.
            for (var i = known.Count - 1; i >= 0; i--)
                if (known[i] == null || !holders.Contains(known[i]))
                    known.RemoveAt(i);
            var grabbed = false;
            foreach (var holder in holders)
                if (holder != null && !known.Contains(holder))
                {
                    known.Add(holder);
                    grabbed = true;
                }
            // Several new holders in one frame still produce a single grab clip.
            if (grabbed) PlayGrabClip();
        }
        private void PlayGrabClip()
        {
            // In multiplayer, a missing PhotonView would leave nothing to send the RPC through.
            if (broken || SemiFunc.IsMultiplayer() && view == null) return;
            if (kind == VoiceKind.Teeth)
            {
                if (!Plugin.ToothVoicePlaying) SendClip(10);
                return;
            }
            // The grab clip is resent unless that same clip is already playing, so repeated grabs
            // do not restart it.
            var line = Lines.random;
            if (currentClip != line || speaking == null || !speaking.isPlaying)
                SendClip(line);
        }
        private void SendClip(int clip)
        {
            // RpcTarget.All includes the sender, so the master also plays through the RPC path.
            if (SemiFunc.IsMultiplayer()) view.RPC(nameof(CeskeValuableClipRPC), RpcTarget.All, clip);
            else Play(clip);
        }
        [PunRPC]
        private void CeskeValuableClipRPC(int clip, PhotonMessageInfo message)
        {
            // Plays only when SemiFunc.MasterOnlyRPC accepts the message.
            if (SemiFunc.MasterOnlyRPC(message)) Play(clip);
        }
        private void Play(int clip)
        {
            if (broken) return;
            if (kind == VoiceKind.Teeth)
            {
                // If PlayToothVoice returns null, the previous source is kept.
                if (clip == 10) speaking = Plugin.PlayToothVoice(transform) ?? speaking;
                return;
            }
            var l = Lines;
            var start = clip == l.random;
            // Any clip outside this kind's grab clip and idle range is dropped.
            if (!start && (clip < l.first || clip >= l.first + l.count)) return;
            if (speaking != null && speaking.isPlaying)
            {
                // An idle line never interrupts a playing voice. A grab clip interrupts an idle
                // line but not another grab clip.
                if (!start || currentClip == l.random) return;
                ClearVoice();
            }
            currentClip = clip;
            speaking = Plugin.PlayItemClip(clip, transform.position, transform, start ? 0.74f : 0.56f, 9f);
        }
        internal void StopVoice()
        {
            // broken is never cleared again, and Update, PlayGrabClip and Play all check it, so
            // the object stays silent for good.
            broken = true;
            ClearVoice();
        }
        private void ClearVoice()
        {
            // The whole GameObject of the source is destroyed, not just the sound.
            if (speaking != null) { speaking.Stop(); Destroy(speaking.gameObject); }
            speaking = null;
        }
    }
    internal static class FlyGunJarModel
    {
        internal static void CreateJar(Transform parent, Shader shader)
        {
            var model = new ValuableGeometry<Finish>();
            // The outline runs out along the bottom, up the outer wall to the rim at .143, and
            // back down the inner wall, which gives the glass its thickness.
            model.Shape(Finish.Glass, Vector3.zero, Vector3.one, Quaternion.identity, new[]
            {
                (.001f, -.156f), (.118f, -.156f), (.135f, -.143f), (.141f, -.119f), (.141f, .072f), (.135f, .097f), (.112f, .125f),
                (.109f, .143f), (.098f, .143f), (.096f, .115f), (.126f, .075f), (.128f, -.124f), (.112f, -.14f), (.001f, -.14f)
            });
            AddRing(model, .141f, -.131f, .012f);
            AddRing(model, .113f, .122f, .007f);
            var lidCenter = new Vector3(0f, .139f, 0f);
            // The lid's center sits at .139, just under the rim top.
            model.Shape(Finish.Lid, lidCenter, new Vector3(.121f, .024f, .121f), Quaternion.identity, Rounded, 48, .025f);
            // Adds 32 grip ridges around the lid edge at radius .118, one every 11.25 degrees,
            // each turned to face outward.
            for (int i = 0; i < 32; i++)
            {
                var rotation = Quaternion.Euler(0f, i * 360f / 32f, 0f);
                var position = lidCenter + rotation * new Vector3(.118f, -.003f, 0f);
                model.Shape(Finish.Lid, position, new Vector3(.005f, .014f, .004f), rotation, Rounded, 6);
            }
            model.Shape(Finish.Print, new Vector3(0f, .164f, .032f), new Vector3(.035f, .002f, .006f), Quaternion.identity, Rounded, 12);
            model.Shape(Finish.Print, new Vector3(.009f, .164f, -.002f), new Vector3(.039f, .002f, .006f), Quaternion.Euler(0f, -63f, 0f), Rounded, 12);
            // The teeth sit at radius .076 inside the jar, scaled to .86. Their heights cycle
            // through three levels by i % 3: -.080, -.036 and .008.
            for (int i = 0; i < FlyGunJar.ToothCount; i++)
            {
                var angle = i * 360f / FlyGunJar.ToothCount;
                var position = Quaternion.Euler(0f, angle, 0f) * new Vector3(.076f, -.080f + .044f * (i % 3), 0f);
                AddTooth(model, position, Quaternion.Euler(-14f + i * 17f, angle, 22f + 11f * (i % 3)), .86f);
            }
            Attach(model, parent, shader, "FlyGunova sklenice");
        }
        internal static void CreateTooth(Transform parent, Shader shader)
        {
            var model = new ValuableGeometry<Finish>();
            AddTooth(model, Vector3.zero, Quaternion.identity, 1f);
            Attach(model, parent, shader, "FlyGunův zub");
        }
        /// <summary>
        /// halfWidth sets the ring's vertical extent around height, and the outline bulges .002
        /// past radius at its widest point.
        /// </summary>
        private static void AddRing(ValuableGeometry<Finish> model, float radius, float height, float halfWidth)
        {
            model.Shape(Finish.GlassEdge, Vector3.zero, Vector3.one, Quaternion.identity, new[]
            {
                (radius - .009f, height - halfWidth), (radius, height - halfWidth * .65f), (radius + .002f, height + halfWidth * .43f), (radius - .005f, height + halfWidth)
            });
        }
        private static void AddTooth(ValuableGeometry<Finish> model, Vector3 center, Quaternion rotation, float scale)
        {
            // The crown is raised .022*scale. Below it, two roots sit at ±.017 and lean ±13
            // degrees, and on top two cusps sit at .043.
            model.Shape(Finish.Enamel, center + rotation * Vector3.up * (.022f * scale), new Vector3(.039f, .025f, .031f) * scale, rotation, Crown, 18, .09f);
            for (int side = -1; side <= 1; side += 2)
            {
                var local = new Vector3(side * .017f, -.024f, 0f) * scale;
                model.Shape(Finish.Root, center + rotation * local, new Vector3(.014f, .027f, .018f) * scale, rotation * Quaternion.Euler(0f, 0f, side * 13f), Taper, 12, .08f);
                var cap = new Vector3(side * .017f, .043f, .002f) * scale;
                model.Shape(Finish.Enamel, center + rotation * cap, new Vector3(.019f, .009f, .017f) * scale, rotation, Rounded, 12);
            }
        }
        private enum Finish { Enamel, Root, Glass, GlassEdge, Lid, Print }
        /// <summary>
        /// These outlines use x from near 0 to 1 and y from -1 to 1, and Shape scales them by its
        /// size vector.
        /// </summary>
        private static readonly (float x, float y)[] Crown =
        {
            (.01f, -.75f), (.75f, -.68f), (.98f, -.28f), (1f, .54f), (.85f, .9f), (.51f, 1f), (.01f, .87f)
        };
        private static readonly (float x, float y)[] Taper = { (.09f, -1f), (.35f, -.8f), (.74f, -.31f), (1f, .51f), (.01f, 1f) };
        private static readonly (float x, float y)[] Rounded =
        {
            (.01f, -1f), (.87f, -.95f), (1f, -.69f), (1f, .65f), (.84f, 1f), (.01f, 1f)
        };
        private static void Attach(ValuableGeometry<Finish> model, Transform parent, Shader shader, string name)
        {
            // Glass finishes prefer this built-in lit shader, while the opaque finishes prefer the
            // shader passed in. Each falls back to the other when its first choice is null.
            var fallbackGlass = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            var lit = shader ?? fallbackGlass;
            model.Attach(parent, name, finish => finish switch
            {
                Finish.Enamel => ValuableMaterials.Lit(lit, "Enamel", new Color32(239, 230, 199, 255), .55f),
                Finish.Root => ValuableMaterials.Lit(lit, "Root", new Color32(194, 164, 119, 255), .22f),
                Finish.Lid => ValuableMaterials.Lit(lit, "Lid", new Color32(24, 55, 74, 255), .48f),
                Finish.Print => ValuableMaterials.Lit(lit, "Label", new Color32(222, 226, 205, 255), .26f),
                Finish.GlassEdge => Glass(fallbackGlass ?? lit, new Color32(122, 200, 201, 111)),
                _ => Glass(fallbackGlass ?? lit, new Color32(174, 231, 225, 47))
            });
        }
        /// <summary>
        /// Transparency is set through both _Surface and _Mode, each only if the shader has it. It
        /// also uses alpha blending, turns off depth writes and shadow casting, and draws in the
        /// transparent queue (3000).
        /// </summary>
        internal static Material Glass(Shader shader, Color color)
        {
            var material = ValuableMaterials.Lit(shader, "Tinted glass", color, .89f);
            material.SetOverrideTag("RenderType", "Transparent");
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 2f);
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite", 0);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.SetShaderPassEnabled("ShadowCaster", false);
            material.renderQueue = 3000;
            return material;
        }
    }
    public sealed class FlyGunJar : MonoBehaviour
    {
        /// <summary>
        /// ToothCount also sets how many teeth FlyGunJarModel places inside the jar.
        /// </summary>
        internal const int ToothCount = 7;
        [SerializeField]
        private string toothPath = "";
        private bool spilled;
        internal void Bind(string path) => toothPath = path;
        internal void Spill()
        {
            // spilled is only set after the prefab lookup succeeds, so a failed lookup leaves
            // later calls free to try again.
            if (spilled || !NetworkPrefabs.TryGetNetworkPrefabRef(toothPath, out var prefab)) return;
            spilled = true;
            var center = transform.position;
            var rotation = transform.eulerAngles.y;
            for (int i = 0; i < ToothCount; i++)
            {
                // Teeth are spaced evenly around the jar's yaw, .115 out from the center. Their
                // heights are .17, .195 and .22 by i % 3; with yaw 0, for example, i=2 is at about
                // 102.9 degrees and .22 up. Each tooth is thrown outward at 1.35 and upward at
                // .95.
                var angle = rotation + 360f * i / ToothCount;
                var outward = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                var position = center + outward * .115f + Vector3.up * (.17f + .025f * (i % 3));
                var pose = Quaternion.Euler(30f + 19f * i, angle, 12f * i);
                ValuableSpill.Drop(prefab, position, pose, outward * 1.35f + Vector3.up * .95f);
            }
        }
    }
}
