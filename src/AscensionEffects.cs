/*
 * Plays the mod's interface sounds and tree music, shows experience and level-up effects, and
 * registers the three crafting stations. Sounds and music come from the asset bundle and are
 * routed to the game's mixer groups. Each TickAmbience call fades the tree music while the window
 * is open, and a Harmony prefix and postfix around the game's music update first restore and then
 * scale the game's music volume, so the two crossfade. Level-up effects play locally and are
 * broadcast by routed RPC. Station prefabs are cached, registered with the network scene and the
 * hammer, then given costs and availability from settings.
 */
using BepInEx;
using HarmonyLib;
using Splatform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VikingsAscension;

static class AscensionAudio
{
    /// <summary>
    /// Fade lengths in seconds of unscaled time; the fade level moves between 0 and 1 over this
    /// span.
    /// </summary>
    const float AmbienceFadeIn = 3f;
    const float AmbienceFadeOut = 3f;

    static readonly Dictionary<string, AudioClip> Clips =
        new Dictionary<string, AudioClip>();
    static readonly Dictionary<string, float> LastPlayed =
        new Dictionary<string, float>();
    static AudioClip _ambienceClip;
    static AudioSource _ambienceSource;
    static float _ambienceLevel;
    /// <summary>
    /// Starts at -1 so the first click is never held back by the 50 ms click guard in Play.
    /// </summary>
    static float _lastInteraction = -1f;

    static bool WindowOpen =>
        AscensionUI.IsOpen;

    /// <summary>
    /// Each call advances the tree music fade by one step toward playing or silent. It returns
    /// before creating anything while nothing should play and nothing is playing, so no audio
    /// source exists until the music is first wanted.
    /// </summary>
    internal static void TickAmbience()
    {
        if (Application.isBatchMode) return;
        bool play = WindowOpen && AscensionPlugin.TreeMusicEnabled.Value &&
            AscensionPlugin.TreeMusicVolume.Value > 0f &&
            AscensionPlugin.Enabled.Value &&
            Player.m_localPlayer && !Player.m_localPlayer.IsDead();
        if (!play && (!_ambienceSource || !_ambienceSource.isPlaying)) return;
        // Without the game's music mixer there is nowhere to route the music, so it stops at once
        // and the game's music volume is put back.
        if (!MusicMan.instance || !MusicMan.instance.m_musicMixer)
        {
            if (_ambienceSource) _ambienceSource.Stop();
            _ambienceLevel = 0f;
            RestoreNativeMusic();
            return;
        }
        if (!_ambienceSource)
        {
            // A missing clip leaves the source uncreated, so later calls return here and nothing
            // plays.
            if (!_ambienceClip) return;
            GameObject holder = new GameObject("AscensionTreeAmbience");
            Object.DontDestroyOnLoad(holder);
            _ambienceSource = holder.AddComponent<AudioSource>();
            _ambienceSource.playOnAwake = false;
            _ambienceSource.loop = true;
            _ambienceSource.spatialBlend = 0f;
            // Keeps the music audible while the game pauses the audio listener.
            _ambienceSource.ignoreListenerPause = true;
            _ambienceSource.bypassReverbZones = true;
            _ambienceSource.clip = _ambienceClip;
            _ambienceSource.volume = 0f;
        }
        // Set on every call so the source follows whatever music mixer the current MusicMan holds.
        _ambienceSource.outputAudioMixerGroup = MusicMan.instance.m_musicMixer;
        if (play && !_ambienceSource.isPlaying) _ambienceSource.Play();
        float fade = play ? AmbienceFadeIn : AmbienceFadeOut;
        // The frame time is capped at 0.1 s so a hitch cannot jump the fade. At 60 fps the step is
        // 0.0167 / 3 ≈ 0.0056, so a full fade takes about 180 frames, or 3 seconds.
        _ambienceLevel = Mathf.MoveTowards(_ambienceLevel, play ? 1f : 0f,
            Mathf.Min(Time.unscaledDeltaTime, 0.1f) / fade);
        // Volume is setting × smoothed level × master volume. For example, a setting of 0.5 at
        // level 0.5 (smoothstep 0.5) gives 0.25 × master.
        _ambienceSource.volume = AscensionPlugin.TreeMusicVolume.Value *
            Mathf.SmoothStep(0f, 1f, _ambienceLevel) * PlatformPrefs.GetFloat("MasterVolume", 1f);
        // Stops only once fully faded out, so turning the music off still plays out the fade.
        if (!play && _ambienceLevel <= 0f) _ambienceSource.Stop();
    }

    /// <summary>
    /// Cuts the music at once with no fade, after returning the game's music to its own volume.
    /// </summary>
    internal static void StopTreeAmbience()
    {
        RestoreNativeMusic();
        _ambienceLevel = 0f;
        if (_ambienceSource) _ambienceSource.Stop();
    }

    /// <summary>
    /// Also forgets the clip, so music plays again only after Initialize loads a bundle.
    /// </summary>
    static void DisposeAmbience()
    {
        StopTreeAmbience();
        if (_ambienceSource)
            Object.Destroy(_ambienceSource.gameObject);
        _ambienceSource = null;
        _ambienceClip = null;
    }

    static AssetBundle _bundle;
    /// <summary>
    /// The mixer that the bundle's sources were last routed to; Apply returns early while it is
    /// unchanged.
    /// </summary>
    static AudioMixer _applied;
    static AudioMixerGroup _sfx;
    static AudioSource _source;
    /// <summary>
    /// The game's music source as last scaled by the crossfade, the volume the game had set on it,
    /// and the scaled volume written here.
    /// </summary>
    static AudioSource _nativeMusicSource;
    static float _nativeMusicVolume;
    static float _nativeMusicApplied;

    /// <summary>
    /// A new bundle reloads the music clip and rebuilds the sound table from clips whose names
    /// carry the listed prefixes. The same bundle skips the reload but still routes through Apply.
    /// Clearing _applied forces Apply to reroute the new bundle's prefabs.
    /// </summary>
    internal static void Initialize(AssetBundle bundle)
    {
        if (Application.isBatchMode || !bundle) return;
        if (_bundle != bundle)
        {
            _bundle = bundle;
            _applied = null;
            _ambienceClip = bundle.LoadAsset<AudioClip>("moongate_loop");
            if (!_ambienceClip)
                AscensionPlugin.Warn("Tree music unavailable: moongate_loop is missing from rd_ascension.");
            Clips.Clear();
            LastPlayed.Clear();
            foreach (AudioClip clip in bundle.LoadAllAssets<AudioClip>())
                if (clip && (clip.name.StartsWith("Guild_") || clip.name.StartsWith("Skill") ||
                        clip.name.StartsWith("orb_use_") || clip.name.StartsWith("rune_")))
                    Clips[clip.name] = clip;
        }
        Apply();
    }

    /// <summary>
    /// Finds the game's SFX group and sends the interface source and every AudioSource in the
    /// bundle's prefabs through it, including inactive children. FindMatchingGroups can return more
    /// than one group, so the exact name check picks the right one. With no SFX group, _applied
    /// stays unset and the next call tries again.
    /// </summary>
    internal static void Apply()
    {
        if (Application.isBatchMode || !_bundle || !AudioMan.instance) return;
        AudioMixer mixer = AudioMan.instance.m_masterMixer;
        if (!mixer || mixer == _applied) return;
        AudioMixerGroup sfx = null;
        foreach (AudioMixerGroup group in mixer.FindMatchingGroups("SFX"))
            if (group && group.name == "SFX") { sfx = group; break; }
        if (!sfx) return;
        _sfx = sfx;
        if (_source) _source.outputAudioMixerGroup = sfx;
        foreach (GameObject prefab in _bundle.LoadAllAssets<GameObject>())
            if (prefab)
                foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                    source.outputAudioMixerGroup = sfx;
        _applied = mixer;
    }

    /// <summary>
    /// Each clip name is rate-limited by its own interval, 80 ms by default. A click is also
    /// dropped within 50 ms of any Skill-prefixed sound; for example, a Skill sound at t = 1.00 s
    /// drops a click at 1.03 s.
    /// </summary>
    internal static void Play(string name, float interval = .08f)
    {
        if (Application.isBatchMode || !AscensionPlugin.Enabled.Value ||
            !Clips.TryGetValue(name, out AudioClip clip) || !clip) return;
        float now = Time.unscaledTime;
        if (name == "SkillTree_Click" && now - _lastInteraction < .05f) return;
        if (LastPlayed.TryGetValue(name, out float played) && now - played < interval) return;
        // Routing first picks up a mixer that changed since the last call before the source is
        // created or used.
        Apply();
        if (!_sfx) return;
        if (!_source)
        {
            GameObject holder = new GameObject("AscensionInterfaceAudio");
            Object.DontDestroyOnLoad(holder);
            _source = holder.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.loop = false;
            _source.spatialBlend = 0f;
            _source.ignoreListenerPause = true;
            _source.outputAudioMixerGroup = _sfx;
        }
        // Times are recorded only for sounds that actually play, so dropped calls do not extend
        // the rate limit.
        LastPlayed[name] = now;
        if (name.StartsWith("Skill")) _lastInteraction = now;
        // The zoom sound plays at 0.2 and every other sound at 0.55.
        _source.PlayOneShot(clip, name == "SkillTree_Zoom" ? 0.2f : .55f);
    }

    internal static void Dispose()
    {
        DisposeAmbience();
        if (_source) Object.Destroy(_source.gameObject);
        _source = null;
        _sfx = null;
        _applied = null;
        _bundle = null;
        Clips.Clear();
        LastPlayed.Clear();
        _lastInteraction = -1f;
    }

    /// <summary>
    /// Restores the game's music volume only while the source still holds the value the crossfade
    /// wrote. If the game changed it in the meantime, the game's value stays. Clearing the
    /// reference makes a second call do nothing.
    /// </summary>
    internal static void RestoreNativeMusic()
    {
        if (_nativeMusicSource &&
            Mathf.Approximately(_nativeMusicSource.volume, _nativeMusicApplied))
            _nativeMusicSource.volume = _nativeMusicVolume;
        _nativeMusicSource = null;
    }

    /// <summary>
    /// Mirror of the tree music curve: level 0 gives 1, level 0.5 gives 0.5, and level 1 gives 0.
    /// </summary>
    internal static float NativeMusicGain(float level) =>
        1f - Mathf.SmoothStep(0f, 1f, level);

    /// <summary>
    /// Runs after the game's music update, so it records the volume the game has just set and
    /// scales it down. Because the prefix restores that volume before each update, the scaling does
    /// not compound from frame to frame. At gain 1 nothing is recorded, so there is nothing to
    /// restore.
    /// </summary>
    internal static void CrossfadeNativeMusic(MusicMan music)
    {
        if (!_ambienceSource || !_ambienceSource.isPlaying) return;
        AudioSource source = music.m_musicSource;
        if (!source || !source.isPlaying) return;
        float gain = NativeMusicGain(_ambienceLevel);
        if (gain >= 1f) return;
        _nativeMusicSource = source;
        _nativeMusicVolume = source.volume;
        _nativeMusicApplied = _nativeMusicVolume * gain;
        source.volume = _nativeMusicApplied;
    }
}

/// <summary>
/// Reroutes the bundle's audio once the game's audio manager wakes and its master mixer is
/// available.
/// </summary>
[HarmonyPatch(typeof(AudioMan), nameof(AudioMan.Awake))]
static class AscensionAudioMixer
{
    [HarmonyPostfix]
    static void Postfix() => AscensionAudio.Apply();
}

/// <summary>
/// The prefix hands the game its unscaled music volume before the update, and the postfix scales it
/// again afterward.
/// </summary>
[HarmonyPatch(typeof(MusicMan), nameof(MusicMan.UpdateMusic), typeof(float))]
static class AscensionTreeMusicCrossfade
{
    [HarmonyPrefix]
    static void Prefix() => AscensionAudio.RestoreNativeMusic();

    [HarmonyPostfix]
    static void Postfix(MusicMan __instance) =>
        AscensionAudio.CrossfadeNativeMusic(__instance);
}

static class AscensionFeedback
{
    internal static void Register()
    {
        // Must run once ZRoutedRpc.instance exists, or level-ups from other players are not
        // received.
        ZRoutedRpc.instance.Register<ZDOID>("VAsc_Level_Up", ReceiveLevelUp);
    }

    /// <summary>
    /// Shows the bundle's floating experience prefab with every text child set to "XP n" and
    /// removes it after 4 s. Without that prefab, it falls back to the game's in-world bonus text,
    /// which needs a camera for distance.
    /// </summary>
    internal static void Experience(int amount, Vector3 position)
    {
        GameObject effect = AscensionAssets.Prefab("vfx_va_xp");
        if (effect)
        {
            GameObject instance = Object.Instantiate(effect, position, Quaternion.identity);
            foreach (TMP_Text text in instance.GetComponentsInChildren<TMP_Text>(true))
                text.text = "XP " + amount;
            Object.Destroy(instance, 4f);
            return;
        }
        Camera camera = Utils.GetMainCamera();
        if (camera && DamageText.instance)
            DamageText.instance.AddInworldText(DamageText.TextType.Bonus, position,
                Vector3.Distance(camera.transform.position, position), "XP " + amount, false);
    }

    internal static void LevelUp(Player player)
    {
        PlayLevelUp(player);
        // Plays the effect locally and then broadcasts it to every peer (target 0). The ?. skips
        // the broadcast when no routed RPC instance exists.
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "VAsc_Level_Up", player.GetZDOID());
    }

    static void ReceiveLevelUp(long sender, ZDOID character)
    {
        // The sender already played its own effect locally, so its echo is ignored.
        if (sender == ZNet.GetUID() || !ZNetScene.instance) return;
        GameObject instance = ZNetScene.instance.FindInstance(character);
        Player player = instance ? instance.GetComponent<Player>() : null;
        // The effect plays only when the sender owns the character's network object; a message
        // about anyone else's character is ignored.
        if (!player || !player.m_nview.IsValid() || player.m_nview.GetZDO().GetOwner() != sender) return;
        PlayLevelUp(player);
    }

    static void PlayLevelUp(Player player)
    {
        // Skipped without a graphics device, where no effect could be seen.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        GameObject effect = AscensionAssets.Prefab("vfx_va_levelup");
        if (effect)
        {
            GameObject instance = Object.Instantiate(effect, player.transform.position, Quaternion.identity);
            // The constraint makes the effect follow the player. With zero offset and locked on,
            // it sits at the player's position, and the spawn point is used when the constraint is
            // inactive.
            PositionConstraint follow = instance.AddComponent<PositionConstraint>();
            follow.AddSource(new ConstraintSource { sourceTransform = player.transform, weight = 1f });
            follow.translationAtRest = instance.transform.position;
            follow.translationOffset = Vector3.zero;
            follow.locked = true;
            follow.constraintActive = true;
            Object.Destroy(instance, 9f);
        }
        GameObject audio = AscensionAssets.Prefab("sfx_va_levelup");
        if (audio) Object.Destroy(Object.Instantiate(audio, player.transform.position, Quaternion.identity), 8f);
    }
}

static class AscensionStationEffects
{
    /// <summary>
    /// Effect prefab names for each station, registered alongside it so the game can spawn them by
    /// name.
    /// </summary>
    static readonly string[] Cauldron = new[]
    {
        "va_potion_cauldron_sfx_build_hammer_metal",
        "va_potion_cauldron_sfx_gui_craftitem_cauldron",
        "va_potion_cauldron_sfx_gui_craftitem_cauldron_end",
        "va_potion_cauldron_sfx_metal_blocked",
        "va_potion_cauldron_vfx_HitSparks",
        "va_potion_cauldron_vfx_Place_cauldron",
        "va_potion_cauldron_vfx_SawDust",
    };
    static readonly string[] Fermenter = new[]
    {
        "va_potion_fermenter_sfx_build_hammer_wood",
        "va_potion_fermenter_sfx_fermenter_add",
        "va_potion_fermenter_sfx_fermenter_tap",
        "va_potion_fermenter_sfx_lootspawn",
        "va_potion_fermenter_sfx_wood_destroyed",
        "va_potion_fermenter_vfx_fermenter_add",
        "va_potion_fermenter_vfx_fermenter_tap",
        "va_potion_fermenter_vfx_lootspawn",
        "va_potion_fermenter_vfx_Place_smelter",
        "va_potion_fermenter_vfx_SawDust",
        "va_potion_fermenter_vfx_watersplash_bathtub",
    };
    static readonly string[] RuneStation = new[]
    {
        "va_rune_station_sfx_build",
        "va_rune_station_sfx_break",
        "va_rune_station_sfx_gui_craftitem_workbench",
        "va_rune_station_sfx_gui_craftitem_workbench_end",
        "va_rune_station_vfx_Place_workbench",
        "va_rune_station_vfx_SawDust",
    };

    /// <summary>
    /// Unknown station names register nothing. Prefabs with a ZNetView go to the networked list and
    /// all others to the plain list, and duplicates are skipped, so calling this again adds
    /// nothing.
    /// </summary>
    internal static void RegisterNetwork(ZNetScene scene, GameObject station)
    {
        string[] names = station.name switch
        {
            AscensionStationRegistry.CauldronName => Cauldron,
            AscensionStationRegistry.FermenterName => Fermenter,
            AscensionStationRegistry.RuneStationName => RuneStation,
            _ => null,
        };
        if (names == null) return;
        foreach (string name in names)
        {
            GameObject prefab = AscensionAssets.Prefab(name);
            if (!prefab) { AscensionPlugin.Warn("Station effect prefab missing from rd_ascension: " + name); continue; }
            if (prefab.GetComponent<ZNetView>()) { if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab); }
            else if (!scene.m_nonNetViewPrefabs.Contains(prefab)) scene.m_nonNetViewPrefabs.Add(prefab);
        }
    }
}

static class AscensionStationRegistry
{
    internal const string CauldronName = "va_potion_cauldron";
    internal const string FermenterName = "va_potion_fermenter";
    internal const string RuneStationName = "va_rune_station";
    const string Workbench = "piece_workbench";
    static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
    static readonly string[] Names = { CauldronName, FermenterName, RuneStationName };

    /// <summary>
    /// Keeps a cache separate from AscensionAssets and reloads any entry whose object has been
    /// destroyed.
    /// </summary>
    static GameObject Load(string name)
    {
        if (Prefabs.TryGetValue(name, out GameObject cached) && cached) return cached;
        GameObject prefab = AscensionAssets.Prefab(name);
        if (prefab) Prefabs[name] = prefab;
        return prefab;
    }

    /// <summary>
    /// Null when the prefab is missing or has no CraftingStation.
    /// </summary>
    internal static CraftingStation Cauldron => Load(CauldronName)?.GetComponent<CraftingStation>();

    internal static void RegisterNetwork(ZNetScene scene)
    {
        foreach (string name in Names)
        {
            GameObject prefab = Load(name);
            if (!prefab) { AscensionPlugin.Warn("Station prefab missing from rd_ascension: " + name); continue; }
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            AscensionStationEffects.RegisterNetwork(scene, prefab);
        }
    }

    /// <summary>
    /// Returns while the database has no items or lacks Amber. The workbench found on the hammer
    /// becomes each station's required station. If it is missing, null is assigned and the pieces
    /// need no station.
    /// </summary>
    internal static void RegisterPieces(ObjectDB database)
    {
        if (database.m_items.Count == 0 || !database.GetItemPrefab("Amber")) return;
        GameObject hammer = database.GetItemPrefab("Hammer");
        PieceTable pieces = hammer ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
        if (!pieces) return;
        GameObject workbench = pieces.m_pieces.FirstOrDefault(piece => piece && piece.name == Workbench);
        CraftingStation station = workbench ? workbench.GetComponent<CraftingStation>() : null;
        if (!station) AscensionPlugin.Warn("Workbench missing from the hammer; stations will not require it.");
        foreach (string name in Names)
        {
            GameObject prefab = Load(name);
            if (!prefab) continue;
            // Assumes each station prefab carries a Piece component.
            prefab.GetComponent<Piece>().m_craftingStation = station;
            if (!pieces.m_pieces.Contains(prefab)) pieces.m_pieces.Add(prefab);
        }
        Apply();
    }

    /// <summary>
    /// Re-reads settings for every cached station. A cost that parses to nothing keeps the prefab's
    /// previous resources. A piece is enabled only when the mod and its station setting are on and
    /// it has at least one resource; for example, an unparsable cost on a prefab with no resources
    /// leaves it disabled.
    /// </summary>
    internal static void Apply()
    {
        ObjectDB database = ObjectDB.instance;
        if (!database) return;
        foreach (KeyValuePair<string, GameObject> entry in Prefabs)
        {
            GameObject prefab = entry.Value;
            if (!prefab) continue;
            Piece piece = prefab.GetComponent<Piece>();
            bool enabled; string cost;
            switch (entry.Key)
            {
                case CauldronName: enabled = AscensionPlugin.CauldronEnabled.Value; cost = AscensionPlugin.CauldronBuildCost.Value; break;
                case FermenterName: enabled = AscensionPlugin.FermenterEnabled.Value; cost = AscensionPlugin.FermenterBuildCost.Value; break;
                // Only three names are ever cached, so the default branch covers the rune station.
                default: enabled = AscensionPlugin.StationEnabled.Value; cost = AscensionPlugin.StationBuildCost.Value; break;
            }
            Piece.Requirement[] resources = AscensionCosts.Parse(database, cost, "Build cost of " + entry.Key);
            if (resources != null && resources.Length > 0) piece.m_resources = resources;
            piece.m_enabled = AscensionPlugin.Enabled.Value && enabled && piece.m_resources.Length > 0;
        }
    }
}
