/*
 * Runs an in-lobby music player drawn with immediate-mode GUI, and tags this plugin's build for
 * the lobby. UpdateMusicRouting mutes the game's own music source while a lobby track is chosen
 * and routes or scales the player's volume. DrawLobbyPlayer lays out the card, cover, seek bar,
 * volume slider, transport buttons and optional playlist. The slider and seek bar share IMGUI
 * hot-control state with the release helpers and BlockLobbyClick. InitializeLobbyVersionCheck
 * hashes the plugin file and patches network callbacks so the build string is published in Photon
 * player and room properties.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace TalriDor;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Only one game source is muted at a time, tracked in mutedGameSource. When the wanted source
    /// differs from it, the old one is restored before the new one is captured. That keeps
    /// previousMusicMute from being overwritten with the value this method itself set.
    /// </summary>
    private void UpdateMusicRouting()
    {
        ConstantMusic constant = ConstantMusic.instance;
        AudioSource gameSource = constant != null ? GameMusicSource(constant) : null;
        // A negative trackIndex means no lobby track, so the target becomes null and any muted
        // game music is restored.
        if (trackIndex < 0) gameSource = null;
        if (mutedGameSource != gameSource)
        {
            RestoreGameMusic();
            if (gameSource != null)
            {
                mutedGameSource = gameSource;
                // The prior mute flag is read before muting, so RestoreGameMusic puts back
                // whatever the game had rather than false.
                previousMusicMute = gameSource.mute;
                gameSource.mute = true;
            }
        }

        if (playerSource == null || trackIndex < 0) return;
        if (trackIndex == 0)
        {
            // Track 0 bypasses the mixer, so the mixer's decibel levels are applied by hand. For
            // example, Volume -6 dB plus MusicVolume -4 dB gives 10^(-10/20) ≈ 0.316, and with
            // lobbyVolume 0.8 that is about 0.25.
            playerSource.outputAudioMixerGroup = null;
            AudioManager audio = AudioManager.instance;
            if (audio != null && audio.MasterMixer != null &&
                audio.MusicMasterGroup != null &&
                audio.MasterMixer.GetFloat("Volume", out float masterVolume) &&
                audio.MusicMasterGroup.audioMixer.GetFloat("MusicVolume", out float musicVolume))
                playerSource.volume = Mathf.Clamp01(lobbyVolume * Mathf.Pow(10f, (masterVolume + musicVolume) / 20f));
            else
                playerSource.volume = lobbyVolume * MenuReturnGain;
            return;
        }

        // Other tracks go through the game's mixer group, or MusicMasterGroup as a fallback, so
        // mixer settings attenuate them. With no group at all, the player is silenced.
        AudioMixerGroup group = gameSource != null ? gameSource.outputAudioMixerGroup : null;
        if (group == null && AudioManager.instance != null) group = AudioManager.instance.MusicMasterGroup;
        if (playerSource.outputAudioMixerGroup != group) playerSource.outputAudioMixerGroup = group;
        playerSource.volume = group == null ? 0f : lobbyVolume;
    }

    private void RestoreGameMusic()
    {
        // The reference is cleared after restoring, so a second call does nothing.
        if (mutedGameSource != null) mutedGameSource.mute = previousMusicMute;
        mutedGameSource = null;
    }

    private void ToggleLobbyPlayback()
    {
        // The flag flips even when nothing is loaded; the source is paused or resumed only when
        // both the source and a clip exist.
        musicPaused = !musicPaused;
        if (playerSource == null || playerClip == null) return;
        if (musicPaused) playerSource.Pause();
        else playerSource.UnPause();
    }

    /// <summary>
    /// Teardown order matters. Any seek drag is released first so IMGUI's hot control isn't left on
    /// the seek bar. An unfinished download is aborted before disposal. The source is stopped and
    /// detached before its clip is destroyed. Game music is restored last, once trackIndex is -1.
    /// </summary>
    private void ClearLobbyTrack()
    {
        ReleaseLobbySeek();
        if (musicRequest != null)
        { if (!musicRequest.isDone) musicRequest.Abort(); musicRequest.Dispose(); }
        musicOperation = null;
        musicRequest = null;
        if (playerSource != null) { playerSource.Stop(); playerSource.clip = null; }
        if (playerClip != null) Destroy(playerClip);
        playerClip = null;
        trackIndex = -1;
        RestoreGameMusic();
    }

    private void DisposeLobbyMusic()
    {
        // The scene handler is removed first so no scene change arrives during teardown.
        // ReleaseVerticalSlider also saves the volume if a volume drag was in progress.
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnLobbySceneChanged;
        ClearLobbyTrack();
        ReleaseVerticalSlider();
        ReleaseLobbyCursor();
        if (playerSource != null) Destroy(playerSource);
    }

    /// <summary>
    /// Scale is height/830 clamped to 0.72–1.36, then capped by width/455 and height/664 so the
    /// card fits. At 1920×1080 that is min(1.30, 4.22, 1.63) = 1.30; at 1280×720 it is 0.87.
    /// </summary>
    private float LobbyScale => Mathf.Min(Mathf.Clamp(Screen.height / 830f, .72f, 1.36f), Mathf.Min(Screen.width / 455f, Screen.height / 664f));
    /// <summary>
    /// The card is anchored 384 scaled units from the right edge and grows downward by
    /// PlaylistHeight while the playlist is open.
    /// </summary>
    private Rect PlayerBounds => new(Screen.width - 384f * LobbyScale, 20f * LobbyScale, PlayerWidth * LobbyScale, (PlayerHeight + (playlistOpen ? PlaylistHeight : 0f)) * LobbyScale);
    private Rect InfoCardBounds
    {
        get
        {
            float scale = LobbyScale; Rect player = PlayerBounds;
            // The info card sits right-aligned under the player, InfoCardGap below it.
            return new(player.xMax - InfoCardWidth * scale, player.yMax + InfoCardGap * scale, InfoCardWidth * scale, VisibleInfoCardHeight * scale);
        }
    }
    private bool OverLobbyControls(Vector2 pointer)
    {
        // The Input System pointer has a bottom-left origin, so y is flipped to GUI coordinates.
        Vector2 gui = new(pointer.x, Screen.height - pointer.y);
        // The info rectangle is stretched up to the player's bottom so the gap between them also
        // counts as covered.
        Rect player = PlayerBounds, info = InfoCardBounds; info.yMin = player.yMax;
        // This 51-unit strip left of the player matches the volume card that DrawLobbyVolume draws
        // at x = -51 in player space.
        float scale = LobbyScale; Rect sound = new(player.x - 51f * scale, player.y + VolumeTop * scale, 51f * scale, VolumeHeight * scale);
        return player.Contains(gui) || info.Contains(gui) || sound.Contains(gui);
    }
    private bool BlockLobbyClick()
    {
        if (!ShowLobbyPlayer()) return false;
        // Any active slider or seek drag blocks clicks even when the pointer has left the
        // controls.
        if (lobbyCursor || (verticalControl != 0 && GUIUtility.hotControl == verticalControl) || (seekControl != 0 && GUIUtility.hotControl == seekControl)) return true;
        Mouse mouse = Mouse.current;
        return mouse != null && Cursor.lockState != CursorLockMode.Locked && OverLobbyControls(mouse.position.ReadValue());
    }
    private void CreateLobbyTheme()
    {
        // playShape is assigned last, so DrawLobbyPlayer's null check reruns the whole setup until
        // it has completed.
        musicTitle = Text(22, Color.white, true); musicArtist = Text(15, Color.white, false); musicTime = Text(12, Color.white, false);
        musicRightTime = new GUIStyle(musicTime) { alignment = TextAnchor.UpperRight };
        transportHover = Button(Color.clear, PlayerHighlight, Color.white);
        musicListSelected = Button(PlayerHighlight, PlayerTrack, Color.white);
        playlistTitle = Text(13, Color.white, true); playlistArtist = Text(12, new Color(1, 1, 1, .72f), false);
        volumeCard = BackgroundStyle(PlayerBackground, 16, PlayerOutline); musicCard = BackgroundStyle(PlayerBackground, 16, PlayerOutline); coverTile = BackgroundStyle(PlayerHighlight, 10, PlayerOutline);
        // Covers are stored at the same index as their track; tracks without a Cover keep an empty
        // slot and fall back to the mod icon when drawn.
        for (int i = 0; i < Tracks.Length; i++) if (Tracks[i].Cover != null) trackCovers[i] = LoadIcon(Path.Combine("covers", Tracks[i].Cover + ".jpg"));
        startupCover = LoadIcon(Path.Combine("covers", "chiary-svet-animated.png"));
        playShape = MakeTriangle(false); backShape = MakeTriangle(true);
    }
    /// <summary>
    /// Builds a 40×40 white alpha mask. Entries are written at x*40+y and SetPixels reads row by
    /// row, so x walks rows and y walks columns. The middle row is opaque up to about column 39,
    /// while the top row lights only column 0, giving a right-pointing triangle. With flip, offset
    /// counts from the right edge and it points left. The +0.5 inside Clamp01 leaves a one-pixel
    /// soft edge.
    /// </summary>
    private Texture2D MakeTriangle(bool flip)
    {
        Texture2D texture = new(40, 40, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
        Color[] pixels = new Color[1600];
        for (int x = 0; x < 40; x++) for (int y = 0; y < 40; y++) { float halfWidth = 40 - Mathf.Abs(x + .5f - 20) * 2, offset = flip ? 40 - y - .5f : y + .5f; pixels[x * 40 + y] = new Color(1, 1, 1, Mathf.Clamp01(halfWidth - offset + .5f)); }
        texture.SetPixels(pixels); texture.Apply(false, true); textures.Add(texture); return texture;
    }
    private void DrawLobbyPlayer()
    {
        if (playShape == null) CreateLobbyTheme();
        float scale = LobbyScale; Rect bounds = PlayerBounds;
        // From here on, rectangles are in unscaled design units relative to the card's top-left
        // corner. That is why bounds.height is divided back by scale.
        GUI.matrix = Matrix4x4.TRS(new Vector3(bounds.x, bounds.y), Quaternion.identity, new Vector3(scale, scale, 1));
        Panel(new Rect(0, 0, PlayerWidth, bounds.height / scale), musicCard);
        Rect cover = new(21, 19, 62, 62); Panel(cover, coverTile);
        // When no artwork is available, text is drawn in the cover tile instead.
        if (!DrawTrackCover(cover, trackIndex, InfoCardGap))
            GUI.Label(new Rect(40, 26, 34, 47), "CM", musicTime);
        string title = trackIndex >= 0 ? Tracks[trackIndex].Title : StreamerMutesMusic ? "Streamer Mode" : "Hudba není dostupná";
        string artist = trackIndex >= 0 ? Tracks[trackIndex].Artist : StreamerMutesMusic ? "Skladby jsou vypnuté" : "Hudba v lobby";
        GUI.Label(new Rect(100, 23, 223, PaintingsDownloadHeight), title, musicTitle); GUI.Label(new Rect(101, 54, 203, 21), artist, musicArtist);
        DrawMusicActivity(new Rect(313, 47, 28, 22));
        // Elapsed is forced to 0 when there is no clip, so the labels and seek bar show an empty
        // track.
        float duration = playerClip != null ? playerClip.length : 0, elapsed = playerSource != null && duration > 0 ? playerSource.time : 0;
        GUI.Label(new Rect(22, 93, PaintingsDownloadHeight, VolumeTop), FormatTrackTime(elapsed), musicTime);
        // A negative remainder is clamped to 0:00 by FormatTrackTime.
        GUI.Label(new Rect(305, 93, 37, VolumeTop), "−" + FormatTrackTime(duration - elapsed), musicRightTime);
        DrawSeekBar(new Rect(59, 93, 240, VolumeTop), duration, elapsed);
        bool interactive = Cursor.lockState != CursorLockMode.Locked;
        DrawLobbyVolume(interactive);
        // The transport buttons are disabled when no track is allowed; previous and next pass
        // their direction along with the target index.
        GUI.enabled = interactive && AnyTrackAllowed();
        if (TransportButton(new Rect(81, 125, 53, 38), "Předchozí skladba", 0)) SelectTrack(trackIndex - 1, -1);
        if (TransportButton(new Rect(153, 120, 58, 48), musicPaused ? "Přehrát" : "Pozastavit", 1)) ToggleLobbyPlayback();
        if (TransportButton(new Rect(230, 125, 53, 38), "Další skladba", 2)) SelectTrack(trackIndex + 1, 1);
        GUI.enabled = interactive;
        Rect menuButton = new(305, 127, 37, 34);
        // On opening, the list scrolls so the current track is the second visible row. (trackIndex
        // - 1) rows is clamped between 0 and the content height minus the view, so track 0 scrolls
        // to the top.
        if (GUI.Button(menuButton, new GUIContent("", "Seznam skladeb"), transportHover)) { playlistOpen = !playlistOpen; if (playlistOpen) playlistScroll.y = Mathf.Clamp((trackIndex - 1) * PlaylistRowHeight, 0, Tracks.Length * PlaylistRowHeight - PlaylistViewHeight); }
        // Draws the list icon by hand: three rows, 5 units apart, each a 2-unit dot and a 13-unit
        // line.
        for (int i = 0; i < 3; i++) { Flat(new Rect(menuButton.x + 9, menuButton.y + 11 + i * 5, 2, 2), Color.white); Flat(new Rect(menuButton.x + 14, menuButton.y + 11 + i * 5, 13, 2), Color.white); }
        GUI.enabled = true; if (playlistOpen) DrawPlaylist(interactive);
    }
    private bool DrawTrackCover(Rect area, int index, float cornerRadius)
    {
        if (index == 0 && startupCover != null)
        {
            // Track 0 plays a sprite sheet of 10 columns by 8 rows at 50 frames per second of
            // playback time, and only while it is the current track. At 1.23 s, frame 61 (modulo
            // StartupCoverFrameCount) is column 1, row 6.
            int frame = Mathf.FloorToInt((index == trackIndex && playerSource != null ? playerSource.time : 0f) * 50f) % StartupCoverFrameCount;
            float tileWidth = startupCover.width / 10f, tileHeight = startupCover.height / 8f, visibleSize = Mathf.Min(tileWidth, tileHeight);
            // Rows are counted from the top, but texture coordinates start at the bottom, hence
            // height minus (row + 1) tiles. A centred square is cropped from each tile.
            float sourceX = (frame % 10) * tileWidth + (tileWidth - visibleSize) * .5f, sourceY = startupCover.height - (frame / 10 + 1) * tileHeight + (tileHeight - visibleSize) * .5f;
            // A half-pixel inset keeps sampling from bleeding into neighbouring frames.
            Rect source = new((sourceX + .5f) / startupCover.width, (sourceY + .5f) / startupCover.height, (visibleSize - 1) / startupCover.width, (visibleSize - 1) / startupCover.height);
            GUI.DrawTextureWithTexCoords(area, startupCover, source);
            return true;
        }
        // Index -1 and tracks without a cover use modIcon, which is drawn without rounded corners.
        // A false result tells the caller nothing was drawn.
        Texture2D artwork = index < 0 ? modIcon : trackCovers[index] ?? modIcon;
        if (artwork == null) return false;
        GUI.DrawTexture(area, artwork, ScaleMode.ScaleAndCrop, true, 0, Color.white, 0, artwork == modIcon ? 0 : cornerRadius);
        return true;
    }
    private void DrawPlaylist(bool interactive)
    {
        Flat(new Rect(14, PlayerHeight, 336, 1), PlayerOutline);
        Rect viewport = new(14, 188, 336, PlaylistViewHeight);
        // The content is 18 units narrower than the viewport, which leaves room for the custom
        // scrollbar.
        Rect content = new(0, 0, viewport.width - 18, Tracks.Length * PlaylistRowHeight);
        Rect list = new(viewport.x, viewport.y, content.width, viewport.height);
        float maximumScroll = content.height - list.height;
        GUI.enabled = interactive;
        Rect track = new(list.xMax + 3, viewport.y + 2, 13, viewport.height - 4);
        float thumbSize = track.height * list.height / content.height;
        // The slider works in 0–1, so the scroll offset is divided by and multiplied back by the
        // maximum scroll. The thumb length is the visible fraction of the list.
        playlistScroll.y = DrawVerticalSlider(track, playlistScroll.y / maximumScroll, thumbSize) * maximumScroll;
        playlistScroll = GUI.BeginScrollView(list, playlistScroll, content, false, false, GUIStyle.none, GUIStyle.none);
        try
        {
            for (int i = 0; i < Tracks.Length; i++)
            {
                // Each row is disabled on its own when TrackAllowed rejects it.
                GUI.enabled = interactive && TrackAllowed(i);
                Rect row = new(0, i * PlaylistRowHeight, content.width, 34);
                if (GUI.Button(row, GUIContent.none, i == trackIndex ? musicListSelected : transportHover))
                { if (i != trackIndex) SelectTrack(i, 1); if (musicPaused) ToggleLobbyPlayback(); }
                DrawTrackCover(new Rect(5, row.y + 3, 28, 28), i, 4);
                GUI.Label(new Rect(VolumeWidth, row.y + 1, row.width - 49, 18), Tracks[i].Title, playlistTitle);
                GUI.Label(new Rect(VolumeWidth, row.y + 17, row.width - 49, 15), Tracks[i].Artist, playlistArtist);
            }
        }
        finally { GUI.enabled = true; GUI.EndScrollView(); }
    }
    private void DrawLobbyVolume(bool interactive)
    {
        Rect card = new(-51, VolumeTop, VolumeWidth, VolumeHeight);
        Panel(card, volumeCard);
        GUI.enabled = interactive;
        Rect track = new(card.x + 8, card.y + 13, card.width - 16, card.height - 26);
        // The volume slider is inverted so the top means 1, and it is saved to config when the
        // drag ends.
        lobbyVolume = DrawVerticalSlider(track, lobbyVolume, 12, true);
        GUI.enabled = true;
    }
    /// <summary>
    /// A custom vertical slider using IMGUI hot control; verticalControl holds the dragged id
    /// across events. For area y 0–100 with a 12-unit thumb, the knob centre ranges 6–94. A volume
    /// of 0.25 puts it at Lerp(6, 94, 0.75) = 72.
    /// </summary>
    private float DrawVerticalSlider(Rect area, float value, float thumbHeight, bool volume = false)
    {
        int id = GUIUtility.GetControlID(FocusType.Passive, area);
        Event e = Event.current;
        float half = thumbHeight * .5f, minimum = area.y + half, maximum = area.yMax - half;
        float knob = Mathf.Lerp(minimum, maximum, volume ? 1 - value : value);
        bool dragging = verticalControl == id && GUIUtility.hotControl == id;
        bool hovered = GUI.enabled && area.Contains(e.mousePosition);
        if (dragging && e.type == EventType.MouseUp && e.button == 0)
        {
            ReleaseVerticalSlider();
            // The release frame number plus two goes into blockClicksUntilFrame so the mouse-up is
            // not also taken as a click.
            blockClicksUntilFrame = Time.frameCount + 2;
            e.Use();
        }
        else if (GUI.enabled && ((hovered && e.type == EventType.MouseDown && e.button == 0) || (dragging && e.type == EventType.MouseDrag)))
        {
            if (!dragging)
            {
                verticalControl = id;
                GUIUtility.hotControl = id;
                float offset = e.mousePosition.y - knob;
                // Grabbing the knob keeps the pointer's offset so the knob doesn't jump. Clicking
                // elsewhere on the track centres the knob on the pointer.
                verticalDragOffset = Mathf.Abs(offset) <= half ? offset : 0f;
                // Remembers whether this drag is the volume slider so ReleaseVerticalSlider writes
                // the setting only for it.
                savingVolume = volume;
            }
            float normalized = Mathf.InverseLerp(minimum, maximum, e.mousePosition.y - verticalDragOffset);
            value = volume ? 1 - normalized : normalized;
            knob = Mathf.Lerp(minimum, maximum, normalized);
            e.Use();
        }
        float anchor = area.center.x;
        RoundedBar(new Rect(anchor - 2, area.y, 4, area.height), PlayerTrack, 2);
        float volumeHeight = area.height * value;
        // Only the volume slider gets a white fill, rising from the bottom to the value.
        if (volume && volumeHeight > 0) RoundedBar(new Rect(anchor - 2, area.yMax - volumeHeight, 4, volumeHeight), Color.white, 2);
        float thumbWidth = volume ? thumbHeight : 5;
        Color handle = volume || dragging || hovered ? Color.white : new Color(1, 1, 1, .55f);
        RoundedBar(new Rect(anchor - thumbWidth * .5f, knob - half, thumbWidth, thumbHeight), handle, thumbWidth * .5f);
        return value;
    }
    private void ReleaseVerticalSlider()
    {
        // Hot control is cleared only if this slider still owns it. The config is written once at
        // the end of a drag rather than every frame.
        if (verticalControl != 0 && GUIUtility.hotControl == verticalControl) GUIUtility.hotControl = 0;
        verticalControl = 0;
        if (savingVolume) { savingVolume = false; lobbyVolumeSetting.Value = lobbyVolume; }
    }
    private void DrawMusicActivity(Rect area)
    {
        bool playing = playerSource != null && playerSource.isPlaying;
        for (int i = 0; i < 4; i++)
        {
            // While playing, each of the four bars bounces between 5 and 19 units at its own
            // speed, on unscaled time. When stopped they sit flat at 4.
            float height = playing ? 5 + Mathf.PingPong(Time.unscaledTime * (CabbageImpactClip + i * 4) + i * 4, 14) : 4;
            // Bar colours step from blue to gold at i/3.
            RoundedBar(new Rect(area.x + i * 7, area.yMax - height, 3.5f, height), playing ? Color.Lerp(PlayerBlue, PlayerGold, i / 3f) : PlayerTrack, 1.75f);
        }
    }
    private void DrawSeekBar(Rect area, float duration, float elapsed)
    {
        int id = GUIUtility.GetControlID(FocusType.Passive, area);
        Event e = Event.current;
        bool dragging = seekControl == id && GUIUtility.hotControl == id;
        // Seeking happens on mouse-down and on every drag event, not only on release.
        if (dragging && e.type == EventType.MouseUp && e.button == 0)
        {
            ReleaseLobbySeek(); blockClicksUntilFrame = Time.frameCount + 2; e.Use();
        }
        else if (playerSource != null && playerClip != null && duration > 0 && Cursor.lockState != CursorLockMode.Locked &&
                 ((e.type == EventType.MouseDown && e.button == 0 && area.Contains(e.mousePosition)) ||
                  (dragging && e.type == EventType.MouseDrag)))
        {
            GUIUtility.hotControl = id; seekControl = id;
            float value = Mathf.Clamp01((e.mousePosition.x - area.x) / area.width);
            // A click at 0.5 of a 441000-sample clip seeks to sample 220500. The clamp to samples
            // - 1 keeps a click at the far right inside the clip.
            playerSource.timeSamples = Mathf.Min(playerClip.samples - 1, Mathf.RoundToInt(value * playerClip.samples));
            e.Use();
        }
        float progress = duration > 0 ? area.width * Mathf.Clamp01(elapsed / duration) : 0;
        RoundedBar(new Rect(area.x, area.center.y - 2.5f, area.width, 5), PlayerTrack, 2.5f);
        if (progress > 0) RoundedBar(new Rect(area.x, area.center.y - 2.5f, progress, 5), Color.white, 2.5f);
        // The knob shows only while hovering or dragging.
        if (duration > 0 && (dragging || area.Contains(e.mousePosition))) RoundedBar(new Rect(area.x + progress - 4, area.center.y - 4, 8, 8), Color.white, 4);
    }
    private void ReleaseLobbySeek()
    {
        if (seekControl != 0 && GUIUtility.hotControl == seekControl) GUIUtility.hotControl = 0;
        seekControl = 0;
    }
    /// <summary>
    /// Action 0 is previous, 1 is play/pause and 2 is next. The button itself is blank, and its
    /// icon is drawn over it with GUI.color dimmed to 0.75 alpha when disabled. The colour is
    /// restored before returning.
    /// </summary>
    private bool TransportButton(Rect area, string tooltip, int action)
    {
        bool pressed = GUI.Button(area, new GUIContent("", tooltip), transportHover);
        Vector2 center = area.center;
        Color color = GUI.color; GUI.color = GUI.enabled ? Color.white : new Color(1, 1, 1, .75f);
        if (action == 1 && musicPaused) GUI.DrawTexture(new Rect(center.x - 9, center.y - 12, 23, VolumeTop), playShape);
        else if (action == 1) { RoundedBar(new Rect(center.x - 9, center.y - 12, 6, VolumeTop), GUI.color, 2); RoundedBar(new Rect(center.x + 3, center.y - 12, 6, VolumeTop), GUI.color, 2); }
        else { GUI.DrawTexture(new Rect(center.x - 14, center.y - 8, 15, 16), action == 0 ? backShape : playShape); GUI.DrawTexture(new Rect(center.x - 1, center.y - 8, 15, 16), action == 0 ? backShape : playShape); }
        GUI.color = color; return pressed;
    }
    /// <summary>
    /// The radius is capped at half the shorter side, so thin bars become pill shapes.
    /// </summary>
    private static void RoundedBar(Rect rect, Color color, float radius) => GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, Mathf.Min(radius, Mathf.Min(rect.width, rect.height) / 2));
    /// <summary>
    /// For example, 125.7 s floors to 125 and gives "2:05"; negative input shows 0:00.
    /// </summary>
    private static string FormatTrackTime(float seconds) { int safe = Mathf.Max(0, Mathf.FloorToInt(seconds)); return string.Format("{0}:{1:00}", safe / 60, safe % 60); }
    private void InitializeLobbyVersionCheck()
    {
        try
        {
            // The build string is a fixed prefix, a bar, and the uppercase hex SHA-256 of the
            // plugin file with dashes removed, so any change to the file gives a different string.
            // If hashing throws, the Photon patches in this block are skipped.
            using (SHA256 hash = SHA256.Create()) using (FileStream stream = File.OpenRead(Info.Location))
                lobbyBuild = "3.0.6|" + BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(NetworkConnect), "OnConnectedToMaster"), prefix: new HarmonyMethod(typeof(Plugin), nameof(AdvertiseLocalBuild)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(NetworkConnect), "OnCreatedRoom"), postfix: new HarmonyMethod(typeof(Plugin), nameof(AdvertiseCreatedRoomBuild)));
            MethodInfo joinedRoom = AccessTools.DeclaredMethod(typeof(NetworkConnect), "OnJoinedRoom");
            harmony.Patch(joinedRoom, prefix: new HarmonyMethod(typeof(Plugin), nameof(CheckJoinedRoomBuild)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(MenuPageLobby), "ButtonStart"), prefix: new HarmonyMethod(typeof(Plugin), nameof(AllowVersionCheckedStart)));
        }
        catch (Exception error) { Logger.LogWarning("Kontrola verze MiveNo při připojení: " + error.Message); }
        try
        {
            // The two try blocks are independent, so a failure in the Photon patches does not stop
            // the Steam lobby patches, and either failure is only logged.
            currentSteamLobby = AccessTools.FieldRefAccess<SteamLobbyManager, Steamworks.Data.Lobby>("currentLobby");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(SteamLobbyManager), "SetLobbyData"), postfix: new HarmonyMethod(typeof(Plugin), nameof(AdvertiseSteamBuild)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(NetworkConnect), "SteamLobbyVersionCheck"), postfix: new HarmonyMethod(typeof(Plugin), nameof(CheckSteamLobbyBuild)));
        }
        catch (Exception error) { Logger.LogWarning("Kontrola verze MiveNo v pozvánce Steamu: " + error.Message); }
    }
    /// <summary>
    /// These are static because they are Harmony patches; they reach the plugin through active.
    /// They do nothing until lobbyBuild is set.
    /// </summary>
    private static void AdvertiseLocalBuild()
    {
        string expected = active?.lobbyBuild;
        if (expected == null) return;
        Photon.Realtime.Player player = PhotonNetwork.LocalPlayer;
        // Skips the network update when the property already matches.
        if (player == null || ReadLobbyBuild(player.CustomProperties) == expected) return;
        // Only the build key is sent; other custom properties are not included.
        player.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [LobbyBuildKey] = expected });
    }
    private static void AdvertiseCreatedRoomBuild()
    {
        string expected = active?.lobbyBuild;
        // Only the master client writes the room's build, after the room has been created.
        if (expected == null || !PhotonNetwork.IsMasterClient) return;
        Room room = PhotonNetwork.CurrentRoom;
        if (room == null || ReadLobbyBuild(room.CustomProperties) == expected) return;
        room.SetCustomProperties(new Hashtable { [LobbyBuildKey] = expected });
    }
}
