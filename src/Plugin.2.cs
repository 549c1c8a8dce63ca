/*
 * Keeps every player in a room on the same build of the mod, fades the master mixer when leaving a
 * run for the menu, makes every client pick the same mission-loading clip, registers three
 * collectible valuables and draws the IMGUI info card. Version checks use Steam lobby data and
 * Photon custom properties under LobbyBuildKey. The host advertises its build, and a joining
 * client that sees a different one leaves the room and queues a notice through
 * RejectIncompatibleLobby. The host kicks peers whose build still differs after a five-second
 * grace. Static Harmony patch methods reach instance state through the shared `active` plugin. The
 * menu-return fade is a small state machine in menuReturnStarted and menuReturnFadeStarted, where
 * negative means idle, and a postfix on the audio manager's update advances it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using loaforcsSoundAPI.SoundPacks;
using loaforcsSoundAPI.SoundPacks.Data;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using Steamworks;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace TalriDor;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Patch method (note the __instance parameter) that writes the local build string into the
    /// current Steam lobby's data. Only the lobby owner writes it, so joiners read the host's
    /// build. It does nothing when no build is known, no lobby accessor was resolved or the Steam
    /// client is not valid.
    /// </summary>
    private static void AdvertiseSteamBuild(SteamLobbyManager __instance)
    {
        var memes = active;
        if (memes?.lobbyBuild is null || memes.currentSteamLobby is null || !SteamClient.IsValid) return;
        var l = memes.currentSteamLobby(__instance);
        if (!l.IsOwnedBy(SteamClient.SteamId)) return;
        l.SetData(LobbyBuildKey, memes.lobbyBuild);
    }

    /// <summary>
    /// Postfix that can turn a successful result into a failure. A lobby with no build entry, or an
    /// empty one, is let through. Only a non-empty build that differs by ordinal comparison vetoes
    /// the result and starts the leave-and-notify path.
    /// </summary>
    private static void CheckSteamLobbyBuild(ref bool __result)
    {
        if (!__result) return;
        var memes = active;
        if (memes?.lobbyBuild is null || memes.currentSteamLobby is null || SteamLobbyManager.instance == null || !SteamClient.IsValid) return;

        var l = memes.currentSteamLobby(SteamLobbyManager.instance);
        var id = l.GetData(LobbyBuildKey);
        if (string.IsNullOrEmpty(id) || string.Equals(id, memes.lobbyBuild, StringComparison.Ordinal)) return;

        __result = false;
        memes.RejectIncompatibleLobby(id);
    }

    /// <summary>
    /// Returns false only when a non-host client finds a host build that differs from its own. A
    /// host build that is still unknown passes here; UpdateLobbyVersionCheck deals with that case
    /// through its timeout.
    /// </summary>
    private static bool CheckJoinedRoomBuild()
    {
        var memes = active;
        if (memes?.lobbyBuild is null || PhotonNetwork.IsMasterClient || PhotonNetwork.CurrentRoom is not { } room) return true;

        var id = ReadHostBuild(room);
        if (id is null || string.Equals(id, memes.lobbyBuild, StringComparison.Ordinal)) return true;

        memes.RejectIncompatibleLobby(id);
        return false;
    }

    /// <summary>
    /// Host-only gate: blocks the start while any active other player advertises a different build.
    /// A player who has not advertised yet counts as different, because ReadLobbyBuild then returns
    /// null, which never equals a non-null id.
    /// </summary>
    private static bool AllowVersionCheckedStart()
    {
        var id = active?.lobbyBuild;
        if (id is null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return true;

        foreach (var p in PhotonNetwork.PlayerListOthers)
        {
            // Inactive players are skipped, so a disconnected slot cannot block the start.
            if (p.IsInactive || ReadLobbyBuild(p.CustomProperties) == id) continue;
            if (MenuManager.instance != null)
                MenuManager.instance.PagePopUp("MiveNo – kontrola verze", Color.red,
                    "Počkej chvíli na ověření hráčů. Misi lze spustit, až budou mít všichni v lobby stejný balíček MiveNo.",
                    "Rozumím");
            // Returns on the first mismatch, so at most one popup appears per attempt.
            return false;
        }

        return true;
    }

    private void UpdateLobbyVersionCheck()
    {
        // The queued notice waits until the main page is visible, so the popup shows after leaving
        // the room and not during the transition.
        if (versionNotice is not null && MenuManager.instance != null && IsMainPage())
        {
            var notice = versionNotice;
            // Cleared before the popup opens, so the notice is shown once.
            versionNotice = null;
            MenuManager.instance.PagePopUp("MiveNo – jiná verze", Color.red, notice, "Rozumím");
        }

        var room = PhotonNetwork.CurrentRoom;
        if (lobbyBuild is null || room is null)
        {
            // Outside a room, or with no local build, all tracking is reset so the next room
            // starts fresh.
            versionRoom = null;
            pendingVersionChecks.Clear();
            return;
        }

        // A new room or a host migration restarts the five-second wait for the host's build and
        // drops pending kicks. Example: joining at t=10 gives a deadline of 15.
        if (room != versionRoom || versionHost != room.MasterClientId)
        {
            versionRoom = room;
            versionHost = room.MasterClientId;
            hostVersionDeadline = Time.unscaledTime + 5f;
            nextVersionCheck = 0f;
            pendingVersionChecks.Clear();
        }

        // Checks run at most every half second and stop while a rejection is pending.
        if (Time.unscaledTime < nextVersionCheck || versionNotice is not null) return;
        nextVersionCheck = Time.unscaledTime + 0.5f;

        AdvertiseLocalBuild();

        if (!PhotonNetwork.IsMasterClient)
        {
            var host = ReadHostBuild(room);
            // A known host build that differs is rejected at once. A host build that never appears
            // is rejected once the deadline passes; a null hostBuild is then described as not
            // installed or not verifiable.
            if (host is not null ? host != lobbyBuild : Time.unscaledTime >= hostVersionDeadline) RejectIncompatibleLobby(host);
            return;
        }

        AdvertiseCreatedRoomBuild();
        CheckLobbyPlayers(lobbyBuild);
    }

    /// <summary>
    /// The first mismatch seen for a player schedules a kick five seconds later, which leaves time
    /// for their properties to arrive. A later matching build clears the entry.
    /// </summary>
    private void CheckLobbyPlayers(string build)
    {
        foreach (var player in PhotonNetwork.PlayerListOthers)
        {
            if (player.IsInactive) continue;
            var peerBuild = ReadLobbyBuild(player.CustomProperties);
            if (peerBuild == build)
            {
                pendingVersionChecks.Remove(player.ActorNumber);
                continue;
            }

            if (!pendingVersionChecks.TryGetValue(player.ActorNumber, out var checkAt))
            {
                pendingVersionChecks[player.ActorNumber] = Time.unscaledTime + 5f;
            }
            else if (Time.unscaledTime >= checkAt && NetworkManager.instance != null)
            {
                Logger.LogWarning($"MiveNo: hráč {player.NickName} používá {DescribeLobbyBuild(peerBuild)}. Lobby vyžaduje {DescribeLobbyBuild(build)}.");
                NetworkManager.instance.KickPlayer(player);
                // Rescheduling after the kick means a mismatched player who stays in the room is
                // kicked again every five seconds.
                pendingVersionChecks[player.ActorNumber] = Time.unscaledTime + 5f;
            }
        }
    }

    /// <summary>
    /// Only the first rejection counts, and its text is kept for UpdateLobbyVersionCheck to show
    /// later. Leaving tries the network manager, then the run manager, and falls back to a raw
    /// Photon disconnect.
    /// </summary>
    private void RejectIncompatibleLobby(string? hostBuild)
    {
        if (versionNotice is not null) return;

        versionNotice = $"Tvoje MiveNo: {DescribeLobbyBuild(lobbyBuild)}\nMiveNo hosta: {DescribeLobbyBuild(hostBuild)}\n\nVšichni v lobby musí mít stejnou verzi a stejné sestavení modu, aby se správně synchronizovaly předměty a zvuky. Nainstaluj stejný balíček jako host, restartuj hru a zkus se připojit znovu.";
        if (NetworkManager.instance != null) NetworkManager.instance.LeavePhotonRoom();
        else if (RunManager.instance != null) RunManager.instance.LeavePhotonRoom();
        else PhotonNetwork.Disconnect();
    }

    /// <summary>
    /// Prefers the master client's own player properties and falls back to the room's custom
    /// properties.
    /// </summary>
    private static string? ReadHostBuild(Room room) =>
        ReadLobbyBuild(PhotonNetwork.MasterClient?.CustomProperties) ?? ReadLobbyBuild(room.CustomProperties);

    /// <summary>
    /// A value stored under the key that is not a string reads as null, which counts as an unknown
    /// build.
    /// </summary>
    private static string? ReadLobbyBuild(ExitGames.Client.Photon.Hashtable properties) =>
        properties.TryGetValue(LobbyBuildKey, out var value) ? value as string : null;

    /// <summary>
    /// Expects "version|hash". The short build id is added only when the hash part is 64 characters
    /// long and its first eight are hex. Example: "3.0.6|" followed by 64 hex digits starting with
    /// "abcdef01" gives "3.0.6 (sestavení abcdef01)". A bad version part gives the unknown-version
    /// text.
    /// </summary>
    private static string DescribeLobbyBuild(string? build)
    {
        if (string.IsNullOrEmpty(build)) return "není nainstalovaný nebo se verzi nepodařilo ověřit";
        var parts = build!.Split('|');
        if (!Version.TryParse(parts[0], out var version)) return "neznámá verze";
        return parts.Length == 2 && parts[1].Length == 64 && Array.TrueForAll(parts[1][..8].ToCharArray(), Uri.IsHexDigit)
            ? $"{version} (sestavení {parts[1][..8]})"
            : version.ToString();
    }

    /// <summary>
    /// Each registration is stored in its own variable before the final &amp;&amp;, so all three
    /// are tried even when an earlier one fails. The result is true only when all three registered.
    /// </summary>
    private bool RegisterMemeCollectibles(IReadOnlyList<PrefabRef> candidates)
    {
        var registeredSign = RegisterCeskeValuable("Cedule Gbely", candidates, prefab =>
        {
            var shader = ConfigureBoxValuable(prefab, 1450, 2.4f, new(0.94f, 0.46f, 0.047f), Vector3.zero, ValuableVolume.Type.Wide, VolumeTop, 75f);
            SetCollectibleImpact(prefab, candidates, "Metal");
            MemeCollectibleModels.CreateSign(prefab.transform, shader, LoadCollectibleArt("gbely.png"));
        }, spawnInLevels: true) is not null;
        var registeredBanknote = RegisterCeskeValuable("MGFitmanova stovka", candidates, prefab =>
        {
            var shader = ConfigureBoxValuable(prefab, 100, 0.14f, new(0.35f, 0.17f, 0.025f), Vector3.zero, ValuableVolume.Type.Tiny, 12f, 92f);
            SetCollectibleImpact(prefab, candidates, "Paper");
            MemeCollectibleModels.CreateBanknote(prefab.transform, shader, LoadCollectibleArt("mgfitman-stovka.png"));
            prefab.AddComponent<CeskeGrabVoice>().ConfigureBanknote();
        }, spawnInLevels: true) is not null;
        var registeredMug = RegisterCeskeValuable("Prasklý hrníček", candidates, prefab =>
        {
            var shader = ConfigureBoxValuable(prefab, 450, 0.43f, new(0.37f, 0.285f, 0.246f), new(-0.047f, 0f, 0f), ValuableVolume.Type.Small, 100f, 0f);
            SetCollectibleImpact(prefab, candidates, "Ceramic");
            MemeCollectibleModels.CreateMug(prefab.transform, shader, LoadCollectibleArt("hrnicek-potisk.png"));
            prefab.AddComponent<CeskeGrabVoice>().ConfigureMug();
        }, spawnInLevels: true) is not null;
        return registeredSign && registeredBanknote && registeredMug;
    }

    private Texture2D LoadCollectibleArt(string filename)
    {
        // A missing texture throws, which fails that collectible's configure callback.
        var result = LoadIcon(Path.Combine("models", filename));
        if (result == null) throw new InvalidOperationException($"CeskeItems: chybí textura {filename}.");
        // Clamp stops the art from wrapping and bleeding at the mesh edges.
        result.wrapMode = TextureWrapMode.Clamp;
        result.filterMode = FilterMode.Bilinear;
        return result;
    }

    private static void SetCollectibleImpact(GameObject prefab, IReadOnlyList<PrefabRef> candidates, string material)
    {
        // If no impact sound matches the material among the candidates, the prefab keeps its
        // existing audio preset.
        if (FindImpactAudio(candidates, material) is var audio && audio != null) prefab.GetComponent<ValuableObject>().audioPreset = audio;
    }

    /// <summary>
    /// The same prefix is used for both exit paths from a run. The postfix on the audio manager's
    /// Update drives the fade each frame. If any patch fails, the warning is logged and the patches
    /// applied before it stay in place.
    /// </summary>
    private void InitializeMenuReturnAudio()
    {
        try
        {
            var prefix = new HarmonyMethod(typeof(Plugin), nameof(BeginMenuReturnFade));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(RunManager), nameof(RunManager.LeavePhotonRoom)), prefix);
            harmony.Patch(AccessTools.DeclaredMethod(typeof(RunManager), nameof(RunManager.LeaveToMainMenu)), prefix);
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(AudioManager), "Update"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(FadeReturningMenuMixer)));
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"MiveNo: ztišení při návratu do menu se nepodařilo nastavit. {ex.Message}");
        }
    }

    private static void BeginMenuReturnFade()
    {
        var memes = active;
        // Starts only once per return. It does not start during the intro, without a run manager,
        // or when already in the main menu.
        if (memes is null || memes.menuReturnStarted >= 0f || memes.IntroVisible || RunManager.instance == null || SemiFunc.IsMainMenu()) return;

        memes.menuReturnStarted = Time.unscaledTime;
        // Minus one means the gain holds at MenuReturnFloor until the menu is reached.
        memes.menuReturnFadeStarted = -1f;
        if (AudioManager.instance != null)
            FadeReturningMenuMixer(AudioManager.instance);
    }

    /// <summary>
    /// Idle gives 1. Waiting for the menu gives MenuReturnFloor. Fading rises from the floor to 1
    /// over MenuReturnFadeTime; SmoothStep clamps its input, and halfway through the fade the gain
    /// sits exactly midway.
    /// </summary>
    private float MenuReturnGain => menuReturnStarted < 0f ? 1f
        : menuReturnFadeStarted < 0f ? MenuReturnFloor
        : Mathf.SmoothStep(MenuReturnFloor, 1f, (Time.unscaledTime - menuReturnFadeStarted) / MenuReturnFadeTime);

    private static void FadeReturningMenuMixer(AudioManager __instance)
    {
        var memes = active;
        if (memes is null || memes.menuReturnStarted < 0f) return;

        var now = Time.unscaledTime;
        // The fade-in starts when the main page shows, or after 15 seconds if it never does.
        if (memes.menuReturnFadeStarted < 0f && (memes.IsMainPage() || now - memes.menuReturnStarted > 15f))
            memes.menuReturnFadeStarted = now;

        var gain = memes.MenuReturnGain;
        // Full gain ends the effect and clears the state, so the mixer is no longer attenuated.
        if (gain >= 1f)
        {
            memes.menuReturnStarted = -1f;
            memes.menuReturnMixer = null;
            return;
        }

        AudioMixer mixer = __instance.MasterMixer;
        if (mixer != null && mixer.GetFloat("Volume", out var current))
        {
            memes.menuReturnMixer = mixer;
            memes.menuReturnOriginalDb = current;
            // Converts linear gain to decibels relative to the current Volume, e.g. gain 0.1 gives
            // −20 dB and 0.5 about −6 dB. A gain of 0 gives negative infinity, which the clamp
            // holds at −80.
            mixer.SetFloat("Volume", Mathf.Max(-80f, current + 20f * Mathf.Log10(gain)));
        }
    }

    /// <summary>
    /// Writes back the last Volume read before attenuation, if a fade ever touched the mixer.
    /// </summary>
    private void RestoreMenuReturnVolume()
    {
        if (menuReturnMixer != null)
            menuReturnMixer.SetFloat("Volume", menuReturnOriginalDb);
        menuReturnMixer = null;
    }

    private void InitializeMissionLoadingAudio()
    {
        try
        {
            // The handler type is looked up by name through reflection. If the type or the method
            // is missing, MissingMethodException is thrown and only logged, so loading continues
            // without this feature.
            var handler = typeof(loaforcsSoundAPI.SoundAPI).Assembly.GetType("loaforcsSoundAPI.SoundPacks.SoundReplacementHandler");
            var target = (handler is null ? null : AccessTools.DeclaredMethod(handler, "TryGetReplacementClip"))
                ?? throw new MissingMethodException("SoundAPI.TryGetReplacementClip");
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(Plugin), nameof(SelectSharedLoadingClip)));
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Synchronizaci zvuku při načítání mise se nepodařilo zapnout. {ex.Message}");
        }
    }

    /// <summary>
    /// Harmony passes the second and third arguments by position as __1 and __2. The clip is
    /// replaced only when SoundAPI found a replacement, the group belongs to this pack, it has
    /// exactly the mission-loading match, and the player is in a room during a level.
    /// </summary>
    private static void SelectSharedLoadingClip(bool __result, SoundReplacementGroup? __1, ref AudioClip? __2)
    {
        if (!__result || __1 is not { } group || group.Pack?.Name != PackName || group.Matches.Count != 1 ||
            !string.Equals(group.Matches[0], MissionLoadingMatch, StringComparison.OrdinalIgnoreCase) ||
            PhotonNetwork.CurrentRoom is not { } room || RunManager.instance is not { } run || run == null || run.levelCurrent == null || !SemiFunc.RunIsLevel())
            return;
        // Ordinal sorting gives every client the same order, whatever order the pack was loaded
        // in.
        var sounds = group.Sounds.OrderBy(sound => sound.Sound, StringComparer.Ordinal).ToArray();
        var total = 0;
        foreach (var sound in sounds)
        {
            // Any conditional sound leaves SoundAPI's own choice in place, because conditions may
            // be evaluated differently on each client.
            if (sound.Condition is not null) return;
            total += Math.Max(0, sound.Weight);
        }
        if (total == 0) return;

        // Weighted pick from the shared seed. Example: weights 2 and 3 give total 5. A seed with
        // remainder 3 goes 3−2=1 and keeps going, then 1−3=−2 and picks the second sound. A weight
        // of zero or less is never picked.
        var pick = (int)(MissionLoadingSeed(room.Name, run.levelCurrent.name, run.levelsCompleted) % (uint)total);
        foreach (var sound in sounds)
        {
            pick -= Math.Max(0, sound.Weight);
            if (pick >= 0) continue;
            // A sound with no clip leaves the original replacement.
            if (sound.Clip != null) __2 = sound.Clip;
            return;
        }
    }

    /// <summary>
    /// Hashes each character with xor then multiply, wrapping in unchecked arithmetic. The extra
    /// multiply separates the room name from the level name. The same room, level and count give
    /// the same value on every client, and it changes as levels are completed.
    /// </summary>
    private static uint MissionLoadingSeed(string room, string level, int completedLevels)
    {
        var value = 2166136261u;
        unchecked
        {
            foreach (var c in room) value = (value ^ c) * 16777619u;
            value *= 16777619u;
            foreach (var c in level) value = (value ^ c) * 16777619u;
            return ((value ^ (uint)completedLevels) * 16777619u);
        }
    }

    private bool ShowPaintingsDownload => paintingsState is ComponentState.Failed or ComponentState.Missing or ComponentState.Inactive;
    /// <summary>
    /// The card grows by PaintingsDownloadHeight when the download button is shown.
    /// </summary>
    private float VisibleInfoCardHeight => InfoCardHeight + (ShowPaintingsDownload ? PaintingsDownloadHeight : 0f);

    private void OnGUI()
    {
        var lobbyCards = ShowLoadingStatus();
        var intro = IntroVisible;
        var visible = lobbyCards || intro;
        // Skips tiny screens and returns when nothing is due. The theme styles are created lazily
        // on the first draw.
        if (Screen.width < 160 || Screen.height < 120 || (!visible && !ShowLobbyPlayer())) return;
        if (infoCard is null) CreateTheme();
        var oldMatrix = GUI.matrix;
        var oldDepth = GUI.depth;
        var oldColor = GUI.color;
        var oldEnabled = GUI.enabled;

        // Saved GUI state is restored in finally, so other IMGUI code keeps its settings even if
        // drawing throws.
        try
        {
            GUI.color = Color.white;
            // A lower depth draws in front, so the intro sits above the lobby card.
            GUI.depth = intro ? -1000 : -100;
            GUI.enabled = true;
            if (visible)
            {
                // Loading and intro screens are drawn only on Repaint and have no controls. The
                // lobby card is not drawn while they show.
                if (Event.current.type == EventType.Repaint)
                {
                    if (intro)
                    {
                        DrawStartupIntro();
                        DrawIntroLoadingStatus();
                    }
                    else if (ShowLoadingScan())
                        DrawLoadingStatus();
                }
                return;
            }

            DrawLobbyPlayer();
            DrawInfoCard();

            if (lobbyCursor && Event.current.type == EventType.Repaint)
            {
                // The pointer is drawn in screen pixels, so the card's scaled matrix is reset
                // first.
                GUI.matrix = Matrix4x4.identity;
                DrawLobbyPointer();
            }
        }
        finally
        {
            GUI.enabled = oldEnabled;
            GUI.color = oldColor;
            GUI.depth = oldDepth;
            GUI.matrix = oldMatrix;
        }
    }

    private void DrawInfoCard()
    {
        var bounds = InfoCardBounds;
        var modalScale = LobbyScale;
        // Everything below uses card-local, unscaled coordinates; the matrix moves them to
        // InfoCardBounds and scales by LobbyScale.
        GUI.matrix = Matrix4x4.TRS(new(bounds.x, bounds.y), Quaternion.identity, new(modalScale, modalScale, 1f));
        Panel(new(0f, 0f, InfoCardWidth, VisibleInfoCardHeight), infoCard!);
        var mark = new Rect(70f, 12f, 44f, 44f);
        if (modIcon != null)
            GUI.DrawTexture(mark, modIcon, ScaleMode.ScaleToFit);
        else
            GUI.Label(mark, "CM", infoTitle);
        GUI.Label(new(8f, 58f, 168f, 23f), "České Memes", infoTitle);
        GUI.Label(new(8f, 81f, 168f, 16f), "v3.0.6", infoVersion);
        // Controls are disabled while the cursor is locked.
        var modInteractive = Cursor.lockState != CursorLockMode.Locked;
        Flat(new(13f, 103f, 158f, 1f), PlayerOutline);
        var showItemsHelp = DrawPackStatuses(111f, bounds, modalScale, modInteractive);
        var showPaintingsDownload = ShowPaintingsDownload;
        if (showPaintingsDownload)
        {
            GUI.enabled = modInteractive;
            if (GUI.Button(new(12f, 175f, PlaylistHeight, 26f), new GUIContent("Stáhnout České Obrázky", "Otevřít stránku na Thunderstore"), downloadButton))
                Application.OpenURL(PaintingsPage);
        }
        // The donation row moves down 30 units when the download button takes its place.
        var donationTop = showPaintingsDownload ? 207f : 177f;
        // The non-short-circuit & makes TryGetDonateUrl run every time, so donateUri is definitely
        // assigned for the check below.
        GUI.enabled = modInteractive & TryGetDonateUrl(out var donateUri);
        if (BrandButton(new(12f, donationTop, 77f, 26f), "PayPal", paypalButton, paypalIcon) && donateUri != null)
            Application.OpenURL(donateUri.AbsoluteUri);
        GUI.enabled = modInteractive;
        if (BrandButton(new(95f, donationTop, 77f, 26f), "Discord", discordButton, discordIcon))
            Application.OpenURL(DiscordUrl);
        var switchY = donationTop + 33f;
        var switchRect = new Rect(12f, switchY, PlaylistHeight, VolumeTop);
        GUI.enabled = modInteractive && filterReady;
        // A full-width button with empty content catches clicks on the whole row, and the label
        // and switch are drawn over it.
        if (GUI.Button(switchRect, new GUIContent("", "Ztlumí hudbu v nabídce, lobby a aréně"), streamerButton))
            streamSafe.Value = !streamSafe.Value;
        GUI.Label(new(20f, switchY + 2f, 110f, 20f), "Streamer Mode", infoStreamer);
        // The switch shows as on only when the filter is ready, even if the setting is on.
        var switchOn = streamSafe.Value && filterReady;
        RoundedBar(new(141f, switchY + 7f, 23f, InfoCardGap), switchOn ? Green : PlayerTrack, 5f);
        RoundedBar(new(switchOn ? 155f : 143f, switchY + 9f, 6f, 6f), switchOn ? Base : Ink, 3f);
        GUI.enabled = true;
        if (showItemsHelp && Event.current.type == EventType.Repaint)
        {
            // The help panel sits at negative x, left of the card, and is drawn only on Repaint
            // while the pointer hovers the info mark.
            Panel(new(-218f, 112f, 208f, 65f), itemsHelpPanel!);
            GUI.Label(new(-208f, 117f, 188f, 54f), "CeskeItems nastavuje host. Ostatní hráči automaticky používají jeho volbu. Změna platí od příští mise.", itemsHelpText);
        }
    }

    /// <summary>
    /// Three rows 20 units apart. The CeskeItems row becomes a switch once ready. Returns whether
    /// the help mark is hovered.
    /// </summary>
    private bool DrawPackStatuses(float y, Rect bounds, float scale, bool interactive)
    {
        DrawComponentStatus(y, LoadingModName, MemesState);
        var showHelp = false;
        if (ShowCeskeItemsSwitch && itemsState == ComponentState.Ready)
        {
            showHelp = DrawCeskeItemsSwitch(y + 20f, bounds, scale, interactive);
        }
        else
        {
            DrawComponentStatus(y + 20f, "CeskeItems", itemsState);
        }
        DrawComponentStatus(y + 40f, "České Obrázky", paintingsState);
        return showHelp;
    }

    private bool DrawCeskeItemsSwitch(float y, Rect bounds, float scale, bool interactive)
    {
        GUI.Label(new(14f, y, 65f, 19f), "CeskeItems", componentName);
        var helpRect = new Rect(74f, y + 3f, 14f, 14f);
        RoundedBar(helpRect, PlayerTrack, 7f);
        GUI.Label(helpRect, "i", itemsInfoMark);
        var itemsEditable = CanEditCeskeItems;
        // Three small bars form the lock shown when the player cannot change the setting.
        if (!itemsEditable)
        {
            RoundedBar(new(133f, y + 4f, 7f, 8f), Soft, 3f);
            RoundedBar(new(134.5f, y + 5.5f, 4f, 5f), Base, 2f);
            RoundedBar(new(VolumeHeight, y + 9f, 9f, 6f), Soft, 2f);
        }
        var toggleRect = new Rect(PlaylistViewHeight, y, 28f, 19f);
        // An invisible button over the switch toggles the setting only when it can be edited and
        // the cursor is free.
        if (interactive && itemsEditable && GUI.Button(toggleRect, GUIContent.none, GUIStyle.none))
            ToggleCeskeItems();
        // A nullable effective value shows as off unless it is true.
        var enabledDisplay = itemsToggleReady && EffectiveCeskeItems is true;
        RoundedBar(new(146f, y + 5f, 23f, InfoCardGap), enabledDisplay ? Green : PlayerTrack, 5f);
        RoundedBar(new(enabledDisplay ? 160f : 148f, y + 7f, 6f, 6f), enabledDisplay ? Base : Ink, 3f);
        if (!interactive || Mouse.current is null || !Application.isFocused) return false;
        var pointer = Mouse.current.position.ReadValue();
        // Mouse coordinates start at the bottom left, so y is flipped, then the card offset is
        // removed and the result divided by the scale. Example: bounds.x 100, scale 2 and pointer
        // x 260 give 80, inside the mark's 74 to 88.
        return helpRect.Contains(new((pointer.x - bounds.x) / scale, (Screen.height - pointer.y - bounds.y) / scale));
    }

    private void DrawComponentStatus(float y, string name, ComponentState state)
    {
        GUI.Label(new(14f, y, 101f, 19f), name, componentName);
        // Any state not listed, such as still loading, shows the pending text.
        var status = state switch
        {
            ComponentState.Ready => "Načteno",
            ComponentState.Failed => "Chyba",
            ComponentState.Missing => "Chybí",
            ComponentState.Inactive => "Nenačteno",
            _ => "Načítání…"
        };
        // The problem style covers the same states that show the download button.
        var style = state == ComponentState.Ready
            ? componentReady
            : state is ComponentState.Failed or ComponentState.Missing or ComponentState.Inactive
                ? componentProblem
                : componentPending;
        GUI.Label(new(105f, y, 66f, 19f), status, style);
    }

    private void DrawLobbyPointer()
    {
        if (Mouse.current is null || !Application.isFocused) return;
        // The near icon is used over controls and the far one elsewhere, each falling back to the
        // other.
        var icon = OverLobbyControls(lobbyPointer)
            ? cursor ?? farCursor
            : farCursor ?? cursor;
        if (icon == null) return;
        var s = 0.65f * LobbyScale;
        // The icon is drawn at 0.65 × LobbyScale. Screen y is flipped and the texture is shifted
        // 64 and 65 scaled units left and up from the pointer.
        GUI.DrawTexture(new(
            lobbyPointer.x - 64f * s,
            Screen.height - lobbyPointer.y - 65f * s,
            icon.width * s,
            icon.height * s), icon);
    }
    private static bool BrandButton(Rect area, string title, GUIStyle style, Texture2D? icon)
    {
        var clicked = GUI.Button(area, title, style);
        // The icon is drawn after the button, so it sits on top at the left inset.
        if (icon != null) GUI.DrawTexture(new(area.x + 5f, area.y + 6f, 14f, 14f), icon, ScaleMode.ScaleToFit);
        return clicked;
    }
}
