/*
 * Decides which cars in the session wear the bouncing hatchback model, keeps every client agreed
 * on that choice, and plays one shared song whose loudness depends on the nearest such car. Each
 * frame, Update reads the F7 toggle and then runs networking, a half-second car scan, music mixing
 * and the picker, each isolated by Guard. Clients send their own flag to the server on one named
 * channel. The server keeps them all in _states and sends the whole table back on another channel,
 * and clients replace their copy wholesale. ScanCars turns _states (or OnForMe for the local
 * player) into BouncyHatchCar components recorded in _cars, and UpdateMusic reads _cars to set
 * gain, pan and brightness. Awake must run first, since it binds the config entries every other
 * step reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Game;
using HarmonyLib;
using Menus.UI;
using Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SlipSkidGauntlet.BouncyHatch;

/// <summary>
/// The bouncing-hatchback gag: swap your own car's model for a music-bopping
/// Yaris.
///
/// The model is derived state, computed the same way on every client from a
/// shared clock (server time) and a replicated "who has it on" table that the
/// server sends out with named messages. It only restyles the car.
///
/// Keys:
///   F7: toggle your own car
/// </summary>
public sealed class BouncyHatchManager : MonoBehaviour
{
    /// <summary>
    /// Clients send only their own flag on StateChannel, addressed to the server. The server sends
    /// the full table on TableChannel to every other client. Every peer must register both names
    /// for the exchange to work.
    /// </summary>
    private const string StateChannel = "SlipSkidGauntlet.BouncyState";
    private const string TableChannel = "SlipSkidGauntlet.BouncyTable";

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component, so
    /// HeardFrom returns false when no manager exists.
    /// </summary>
    internal static BouncyHatchManager Instance { get; private set; }

    /// <summary>
    /// Bound in Awake and null until then; every other step reads them through .Value.
    /// </summary>
    internal static ConfigEntry<bool> OnForMe;
    internal static ConfigEntry<float> Bpm;
    internal static ConfigEntry<float> FirstBeatSeconds;
    internal static ConfigEntry<float> HopHeight;
    internal static ConfigEntry<float> Squish;
    internal static ConfigEntry<float> MusicVolume;
    internal static ConfigEntry<bool> FlipFront;
    internal static ConfigEntry<float> HearDistance;

    // Timing of the built-in track; used when you haven't provided a music file.
    private const double BuiltInBpm = 136.0;
    /// <summary>
    /// At 136 BPM one beat lasts 60 / 136 ≈ 0.441 s.
    /// </summary>
    private const double BuiltInFirstBeat = 0.1086;

    /// <summary>
    /// Written on the main thread in StartMusicLoad before any loader thread starts. When true,
    /// BeatPhase uses the two built-in constants in place of the Bpm and FirstBeatSeconds settings.
    /// </summary>
    private volatile bool _builtIn;

    /// <summary>
    /// Maps a client id to whether that client's car is the hatchback. The server fills it from its
    /// own flag and from OnReceiveState. A client overwrites it with each table message. It is
    /// cleared when networking stops.
    /// </summary>
    private readonly Dictionary<ulong, bool> _states = new Dictionary<ulong, bool>();
    /// <summary>
    /// Maps a car root or lobby preview body to its component. An entry appears only once that
    /// object has wanted the hatch, and ScanCars drops it when the object is destroyed or was not
    /// seen in the latest scan.
    /// </summary>
    private readonly Dictionary<GameObject, BouncyHatchCar> _cars = new Dictionary<GameObject, BouncyHatchCar>();

    /// <summary>
    /// The messaging manager the handlers were last registered on; a different instance signals a
    /// new session.
    /// </summary>
    private CustomMessagingManager _handlersOn;
    private bool _handlersRegistered;
    /// <summary>
    /// Seeded from the config in Awake. Together with _sentOnce, it decides when UpdateNetworking
    /// must send again.
    /// </summary>
    private bool _lastSentState;
    private bool _sentOnce;
    /// <summary>
    /// Unscaled time at which the next ScanCars may run.
    /// </summary>
    private float _nextScan;

    // Music
    private DecodedSong _song;
    /// <summary>
    /// Hand-off slot written by a loader thread and copied into _song on the main thread; volatile
    /// so the main thread sees the finished write.
    /// </summary>
    private volatile DecodedSong _decoded;
    /// <summary>
    /// Stays true after the first attempt, so loading happens at most once per manager even if
    /// decoding fails.
    /// </summary>
    private bool _musicLoadTried;
    private CarRadio _radio;
    /// <summary>
    /// Limits EnsureCarrier calls to one per second.
    /// </summary>
    private float _nextRadioFind;

    // The car-selection picker: left-click only; the key works everywhere.
    private bool _pickerVisible;
    /// <summary>
    /// Limits the scene search in InCarSelection to four times a second.
    /// </summary>
    private float _nextPickerCheck;
    private GUIStyle _onStyle, _offStyle;
    private Texture2D _onTex, _offTex;
    /// <summary>
    /// Reflection handle to PlayerInLobby's private _player field. AccessTools.Field yields null if
    /// the field isn't found, which ScanCars tolerates through ?.
    /// </summary>
    private static readonly FieldInfo LobbyPlayerField = AccessTools.Field(typeof(PlayerInLobby), "_player");

    /// <summary>
    /// Names of steps already reported, so each failing step writes one warning per manager.
    /// </summary>
    private readonly HashSet<string> _guardLogged = new HashSet<string>();

    /// <summary>
    /// True once the table holds any entry for the client, whether on or off.
    /// </summary>
    internal static bool HeardFrom(ulong clientId) =>
        Instance != null && Instance._states.ContainsKey(clientId);

    private void Awake()
    {
        Instance = this;
        // Each Bind returns the value stored in the plugin's config file if one exists, otherwise
        // the given default.
        var cfg = Plugin.Instance.Config;
        OnForMe = cfg.Bind("BouncyHatch", "OnForMe", false,
            "Your car is the bouncing Yaris. Pick it in the car selection screen " +
            "or press F7. Everyone in the lobby sees it.");
        Bpm = cfg.Bind("BouncyHatch", "Bpm", 136f,
            "Beats per minute of YOUR music.mp3, if you add one (the built-in " +
            "track's timing is automatic).");
        FirstBeatSeconds = cfg.Bind("BouncyHatch", "FirstBeatSeconds", 0.49f,
            "Time of the first beat in YOUR music.mp3, in seconds (ignored for " +
            "the built-in track).");
        HopHeight = cfg.Bind("BouncyHatch", "HopHeight", 0.6f,
            "How high the Yaris hops, in metres (scaled with the car).");
        if (Mathf.Approximately(HopHeight.Value, 0.22f)) { HopHeight.Value = 0.6f; } // old default was too small
        Squish = cfg.Bind("BouncyHatch", "Squish", 1f,
            "How much the Yaris squashes, stretches and wobbles (0 = rigid, " +
            "1 = normal, 2 = jelly).");
        MusicVolume = cfg.Bind("BouncyHatch", "MusicVolume", 0.35f,
            "Yaris speaker volume, 0 to 1. 0 turns the music off. The game's " +
            "Settings > Music slider also controls it.");
        if (Math.Abs(MusicVolume.Value - 0.7f) < 0.001f) { MusicVolume.Value = 0.35f; } // old default was too loud
        HearDistance = cfg.Bind("BouncyHatch", "HearDistance", 90f,
            "How far away (metres) you can still just hear a Yaris's music.");
        FlipFront = cfg.Bind("BouncyHatch", "FlipFront", false,
            "Turn the hatchback around if its bonnet points backwards on the car.");
        // Starting equal to the config means the first send is triggered by _sentOnce being false,
        // not by a change.
        _lastSentState = OnForMe.Value;
    }

    private void Update()
    {
        var keyboard = Keyboard.current;
        // wasPressedThisFrame is true for only one frame per press, so holding F7 toggles once.
        // Keyboard.current is null when no keyboard is present.
        if (keyboard != null && keyboard.f7Key.wasPressedThisFrame)
        {
            // Changing the config entry is all the toggle needs. UpdateNetworking sees the
            // difference from _lastSentState this frame, and ScanCars restyles the car within half
            // a second.
            OnForMe.Value = !OnForMe.Value;
            Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Bouncy Hatch {(OnForMe.Value ? "ON" : "OFF")}");
        }

        Guard("network", UpdateNetworking);

        if (Time.unscaledTime >= _nextScan)
        {
            // Scheduled from now rather than from the old deadline, so a long stall never causes a
            // burst of catch-up scans.
            _nextScan = Time.unscaledTime + 0.5f;
            Guard("scan", ScanCars);
        }

        Guard("music", UpdateMusic);
        Guard("picker", UpdatePicker);
    }

    // Runs each independent step in its own guard so a failure in one never
    // stops the rest.
    private void Guard(string what, Action step)
    {
        try
        {
            step();
        }
        catch (Exception ex)
        {
            // HashSet.Add returns false for a name already present, so repeat failures stay quiet
            // while the step is still retried every frame.
            if (_guardLogged.Add(what))
            {
                Plugin.Log.LogWarning(
                    $"[{PluginInfo.PLUGIN_NAME}] Bouncy Hatch {what} step failed (logged once): {ex}");
            }
        }
    }

    /// <summary>Shared clock: server time while networked, local time
    /// otherwise.</summary>
    internal static double SharedTime()
    {
        var nm = NetworkManager.Singleton;
        // IsListening is true for a host, server or client once started. Server time is the
        // networked clock all peers share, which lets beats line up across machines.
        if (nm != null && nm.IsListening)
        {
            return nm.ServerTime.Time;
        }

        // Offline, the local clock suffices because no other peer has to match it.
        return Time.realtimeSinceStartupAsDouble;
    }

    /// <summary>The music playhead: the shared clock looped by the song length,
    /// identical on every client.</summary>
    internal double SongTime()
    {
        double t = SharedTime();
        // A missing song, or one of 1 s or less, is not looped. For example, shared time 250.0 s
        // with a 200.0 s song gives a playhead of 50.0 s.
        return _song != null && _song.Length > 1.0 ? t % _song.Length : t;
    }

    /// <summary>0..1 position within the current beat, or -1 before the first
    /// beat. Derived purely from the shared clock and the song's tempo.</summary>
    internal float BeatPhase()
    {
        // With built-in timing and a song time of 1.0 s: beat ≈ 0.4412 s, so beats = (1.0 −
        // 0.1086) / 0.4412 ≈ 2.020, and the phase is ≈ 0.020, just after the third beat.
        double bpm = _builtIn ? BuiltInBpm : Bpm.Value;
        double first = _builtIn ? BuiltInFirstBeat : FirstBeatSeconds.Value;
        // Tempo is floored at 30 BPM, so a zero or negative setting can't divide by zero; at that
        // floor a beat lasts 2 s.
        double beat = 60.0 / Math.Max(30.0, bpm);
        double beats = (SongTime() - first) / beat;
        if (beats < 0)
        {
            return -1f;
        }

        // Keeps only the fractional part: 0 on a beat, rising toward 1 just before the next.
        return (float)(beats - Math.Floor(beats));
    }

    // ---------------------------------------------------------------- network

    private void UpdateNetworking()
    {
        var nm = NetworkManager.Singleton;
        // Named messages need the CustomMessagingManager, so nothing is sent until it exists and
        // the manager is listening.
        bool running = nm != null && nm.IsListening && nm.CustomMessagingManager != null;
        if (!running)
        {
            // Runs once, on the change from running to stopped. It clears remote state so ids from
            // an old session can't style cars in the next one, and it forces a resend later.
            if (_handlersRegistered)
            {
                _handlersRegistered = false;
                _states.Clear();
                _sentOnce = false;
            }
            return;
        }

        // (Re)register per CustomMessagingManager instance (a fresh session has
        // a new one) and resend our state.
        if (!_handlersRegistered || _handlersOn != nm.CustomMessagingManager)
        {
            _handlersOn = nm.CustomMessagingManager;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(StateChannel, OnReceiveState);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(TableChannel, OnReceiveTable);
            // Removing before adding keeps exactly one subscription when this block runs again on
            // the same NetworkManager.
            nm.OnClientConnectedCallback -= OnClientConnected;
            nm.OnClientConnectedCallback += OnClientConnected;
            _handlersRegistered = true;
            _sentOnce = false;
        }

        bool state = OnForMe.Value;
        // Sends on the first pass after (re)registration and whenever the local flag has changed
        // since the last send.
        if (!_sentOnce || state != _lastSentState)
        {
            _lastSentState = state;
            _sentOnce = true;
            // A host is the server itself: it writes its own entry directly and broadcasts, with
            // no message to itself.
            if (nm.IsServer)
            {
                _states[nm.LocalClientId] = state;
                BroadcastTable(nm);
            }
            else if (nm.IsConnectedClient)
            {
                // One byte is enough for the bool; the writer is disposed at the end of the block.
                using var writer = new FastBufferWriter(1, Allocator.Temp);
                writer.WriteValueSafe(state);
                nm.CustomMessagingManager.SendNamedMessage(StateChannel, NetworkManager.ServerClientId, writer);
            }
            else
            {
                // Listening but not yet connected; clearing the flag retries next frame, and
                // OnClientConnected clears it again on our own connect.
                _sentOnce = false; // retry once transport is up
            }
        }
    }

    private void OnClientConnected(ulong clientId)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null)
        {
            return;
        }

        // The broadcast goes to every connected client, not only the newcomer, so it also
        // refreshes everyone else.
        if (nm.IsServer)
        {
            // A late joiner has no table yet: push it on connect.
            BroadcastTable(nm);
        }
        else if (clientId == nm.LocalClientId)
        {
            _sentOnce = false; // our own connect: resend our state
        }
    }

    /// <summary>
    /// Each message sets only the entry of the sender id the messaging layer reports.
    /// </summary>
    private void OnReceiveState(ulong sender, FastBufferReader reader)
    {
        var nm = NetworkManager.Singleton;
        // Only the server owns the table, so state messages are ignored everywhere else.
        if (nm == null || !nm.IsServer)
        {
            return;
        }

        reader.ReadValueSafe(out bool state);
        _states[sender] = state;
        BroadcastTable(nm);
    }

    private void BroadcastTable(NetworkManager nm)
    {
        // Disconnected ids are collected first and removed afterwards, because a Dictionary can't
        // change while it is enumerated. The server's own id is always kept.
        var dead = new List<ulong>();
        foreach (var key in _states.Keys)
        {
            if (key != nm.LocalClientId && !nm.ConnectedClients.ContainsKey(key))
            {
                dead.Add(key);
            }
        }
        foreach (var key in dead)
        {
            _states.Remove(key);
        }

        // Capacity is 8 bytes for the int count (4 used) plus 9 per entry: an 8-byte ulong id and
        // a 1-byte bool. For example, 3 entries write 4 + 27 = 31 bytes into a 35-byte buffer.
        using var writer = new FastBufferWriter(8 + _states.Count * 9, Allocator.Temp);
        writer.WriteValueSafe(_states.Count);
        foreach (var kvp in _states)
        {
            writer.WriteValueSafe(kvp.Key);
            writer.WriteValueSafe(kvp.Value);
        }

        // Every connected client except the server receives the table; the server already holds
        // it.
        foreach (ulong target in nm.ConnectedClientsIds)
        {
            if (target != nm.LocalClientId)
            {
                nm.CustomMessagingManager.SendNamedMessage(TableChannel, target, writer);
            }
        }
    }

    private void OnReceiveTable(ulong sender, FastBufferReader reader)
    {
        // The count is read first, matching BroadcastTable's layout. The table is then rebuilt
        // from scratch, so ids pruned on the server vanish here too.
        reader.ReadValueSafe(out int count);
        _states.Clear();
        for (int i = 0; i < count; i++)
        {
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out bool state);
            _states[id] = state;
        }
    }

    // ---------------------------------------------------------------- scan

    private bool WantsHatch(PlayerData p)
    {
        var nm = NetworkManager.Singleton;
        bool serverRunning = nm != null && nm.IsListening;
        // The local player always follows the local config, so the change shows at once, before
        // the server's table returns.
        if (p.type == PlayerData.PlayerType.LOCAL_PLAYER)
        {
            return OnForMe.Value;
        }

        if (!serverRunning)
        {
            return false; // offline: remote PlayerData slots can be stale debris
        }

        // A remote player with no entry, or an entry of false, keeps the stock car.
        ulong owner = p.OwnerClientId;
        return _states.TryGetValue(owner, out var on) && on;
    }

    private void ScanCars()
    {
        var pm = PlayerManager.instance;
        // Collects every car root and preview body seen this pass; anything in _cars but not here
        // is dropped at the end.
        var alive = new HashSet<GameObject>();

        if (pm != null && pm.players != null)
        {
            foreach (var p in pm.players)
            {
                // A player without a car yet is skipped, and any earlier entry for its old car is
                // pruned below.
                if (p == null || p.playerNetworking == null ||
                    p.playerNetworking.carController == null ||
                    p.playerNetworking.carController.car == null)
                {
                    continue;
                }

                var go = p.playerNetworking.carController.car.gameObject;
                alive.Add(go);
                bool want = WantsHatch(p);
                _cars.TryGetValue(go, out var hatch);
                // A component is added only the first time a car wants the hatch, reusing one
                // already on the object. After that it stays attached and is switched with
                // SetActive, so turning the choice off never removes it.
                if (want && hatch == null)
                {
                    hatch = go.GetComponent<BouncyHatchCar>() ?? go.AddComponent<BouncyHatchCar>();
                    _cars[go] = hatch;
                }

                if (hatch != null)
                {
                    hatch.SetActive(want);
                }
            }
        }

        // Car-selection preview bodies get the same model, marked as previews.
        foreach (var lobbyPlayer in UnityEngine.Object.FindObjectsOfType<PlayerInLobby>())
        {
            if (lobbyPlayer == null || lobbyPlayer.carBody == null ||
                lobbyPlayer.carBody.transform.parent == null)
            {
                continue;
            }

            // An unfound field or an empty row leaves p null, and that row is skipped.
            var p = LobbyPlayerField?.GetValue(lobbyPlayer) as PlayerData;
            if (p == null)
            {
                continue; // row has no player yet
            }

            var go = lobbyPlayer.carBody.transform.parent.gameObject;
            alive.Add(go);
            bool want = WantsHatch(p);
            _cars.TryGetValue(go, out var hatch);
            if (want && hatch == null)
            {
                hatch = go.GetComponent<BouncyHatchCar>() ?? go.AddComponent<BouncyHatchCar>();
                // Marked only when this scan creates the entry; UpdateMusic treats previews
                // differently from cars on the track.
                hatch.IsPreview = true;
                _cars[go] = hatch;
            }

            if (hatch != null)
            {
                hatch.SetActive(want);
            }
        }

        // Iterates a copy so entries can be removed inside the loop. Unity's overloaded == treats
        // destroyed objects as null.
        foreach (var go in new List<GameObject>(_cars.Keys))
        {
            if (go == null || !alive.Contains(go))
            {
                _cars.Remove(go);
            }
        }
    }

    // ----------------------------------------------------------------- music

    private bool AnyHatchActive()
    {
        foreach (var hatch in _cars.Values)
        {
            if (hatch != null && hatch.IsActive)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Plays the song through the radio, kept in step with the shared clock.
    /// An active preview in the selection room gets a flat gain; a Yaris on
    /// the track is mixed by the distance of the nearest one, panned by which
    /// side it's on and muffled further away. No song, music off, or every
    /// hatch off means silence.
    /// </summary>
    private void UpdateMusic()
    {
        // Music is wanted only when the volume setting is audible and at least one hatch is
        // active.
        bool want = MusicVolume.Value > 0.001f && AnyHatchActive();
        // Loading starts lazily, the first time music is wanted.
        if (want && _song == null && !_musicLoadTried)
        {
            _musicLoadTried = true;
            StartMusicLoad();
        }
        // Pick up the decoded song as soon as the loader thread finishes.
        if (_song == null && _decoded != null)
        {
            // Copied once; after that, _song is no longer null, so this branch never runs again.
            _song = _decoded;
        }

        // Creates the radio on its first call and keeps it for the manager's lifetime.
        FindRadio();
        if (_radio == null)
        {
            return;
        }

        if (_song == null || !want)
        {
            // Gain, pan and brightness of zero keep the radio in place but silent.
            _radio.SetMix(0f, 0f, 0f);
            return;
        }

        if (!_radio.HasSong)
        {
            // The song is handed over once, starting at the current shared playhead.
            _radio.SetSong(_song, SongTime());
        }

        // Reseek only when the playhead has drifted noticeably from the shared
        // clock (taking the loop wrap into account).
        double wantPos = SongTime();
        double playPos = _radio.ReadPosSeconds;
        double len = _song.Length;
        double drift = Math.Abs(wantPos - playPos);
        // Accounts for the loop wrap. With a 200 s song, a wanted position of 199.9 and a radio at
        // 0.1 differ by 199.8, more than half the length. That becomes 0.2, so no seek happens.
        if (drift > len * 0.5)
        {
            drift = len - drift;
        }

        // Drift up to a quarter second is tolerated, so small jitter never causes audible skips.
        if (drift > 0.25)
        {
            _radio.Seek(wantPos);
        }

        var cam = Camera.main;
        bool preview = false;
        foreach (var hatch in _cars.Values)
        {
            if (hatch != null && hatch.IsActive && hatch.IsPreview)
            {
                preview = true;
                break;
            }
        }

        if (cam == null)
        {
            // Without a camera, only a preview can be heard: 55% of the volume setting, centred
            // and fairly muffled.
            _radio.SetMix(preview ? 0.55f * Mathf.Clamp01(MusicVolume.Value) : 0f, 0f, 0.25f);
            return;
        }

        Vector3 ear = cam.transform.position;
        float nearest = float.MaxValue;
        Vector3 at = ear;
        foreach (var hatch in _cars.Values)
        {
            // Previews are left out of the distance mix; they only count through the flat gain
            // below.
            if (hatch == null || !hatch.IsActive || hatch.IsPreview)
            {
                continue;
            }

            float dist = Vector3.Distance(ear, hatch.transform.position);
            if (dist < nearest)
            {
                nearest = dist;
                at = hatch.transform.position;
            }
        }

        if (nearest == float.MaxValue)
        {
            // No active hatch on the track: the same flat preview gain, or silence if there is no
            // preview.
            _radio.SetMix(preview ? 0.55f * Mathf.Clamp01(MusicVolume.Value) : 0f, 0f, 0.25f);
            return;
        }

        // Full volume within 7 m, rolling off beyond that, and fading out
        // smoothly over the last part of the hearing range.
        float range = Mathf.Max(12f, HearDistance.Value);
        float gain = nearest <= 7f ? 1f : Mathf.Pow(7f / nearest, 1.1f);
        gain *= 1f - Smooth(Mathf.InverseLerp(range * 0.6f, range, nearest));

        // Pan by which side of the camera the nearest Yaris is on; within 7 m
        // it's centred.
        float pan = nearest <= 7f
            ? 0f
            : Vector3.Dot((at - ear).normalized, cam.transform.right) * Mathf.InverseLerp(7f, 21f, nearest) * 0.8f;

        // The further away the nearest Yaris, the more muffled it sounds.
        float brightness = 0.15f + 0.85f * Mathf.InverseLerp(7f, range * 0.7f, nearest);
        _radio.SetMix(gain * Mathf.Clamp01(MusicVolume.Value), pan, brightness);
    }

    /// <summary>
    /// Smoothstep: 0 maps to 0, 0.5 to 0.5 and 1 to 1, with flat slopes at both ends, so the fade
    /// starts and ends gently.
    /// </summary>
    private static float Smooth(float t) => t * t * (3f - 2f * t);

    private void FindRadio()
    {
        if (_radio == null)
        {
            var carrier = new GameObject("BouncyHatchRadio");
            // DontDestroyOnLoad keeps the radio across scene loads.
            DontDestroyOnLoad(carrier);
            _radio = carrier.AddComponent<CarRadio>();
        }

        if (Time.unscaledTime < _nextRadioFind)
        {
            return;
        }

        _nextRadioFind = Time.unscaledTime + 1f;
        // EnsureCarrier runs at most once per second.
        _radio.EnsureCarrier();
    }

    /// <summary>Looks for music.mp3 or music.wav in the plugins' BouncyHatch
    /// folder, our own folder, its BouncyHatch subfolder, the plugins folder,
    /// then the config folder. Decoding runs on a background thread; if no
    /// file turns up, the track embedded in the DLL is decoded instead.</summary>
    private void StartMusicLoad()
    {
        // The first directory in this order that holds a file wins, and within a directory
        // music.mp3 is preferred to music.wav.
        string mods = Path.Combine(Paths.PluginPath, "BouncyHatch");
        // Falls back to the plugins' BouncyHatch folder if GetDirectoryName returns null.
        string here = Path.GetDirectoryName(typeof(BouncyHatchManager).Assembly.Location) ?? mods;
        string found = null;
        foreach (string dir in new[] { mods, here, Path.Combine(here, "BouncyHatch"), Paths.PluginPath, Paths.ConfigPath })
        {
            foreach (string name in new[] { "music.mp3", "music.wav" })
            {
                string candidate = Path.Combine(dir, name);
                if (File.Exists(candidate))
                {
                    found = candidate;
                    break;
                }
            }

            if (found != null)
            {
                break;
            }
        }

        // Set before any thread starts, so BeatPhase already uses the right timing while decoding
        // runs.
        _builtIn = found == null;
        if (found == null)
        {
            new Thread(() =>
            {
                try
                {
                    var asm = typeof(BouncyHatchManager).Assembly;
                    string res = null;
                    foreach (string name in asm.GetManifestResourceNames())
                    {
                        // Matched by suffix because manifest resource names carry a prefix; if
                        // several match, the last one listed wins.
                        if (name.EndsWith("builtin_music.mp3"))
                        {
                            res = name;
                        }
                    }

                    if (res == null)
                    {
                        Plugin.Log.LogWarning($"[{PluginInfo.PLUGIN_NAME}] Bouncy Hatch: built-in track missing.");
                        return;
                    }

                    using var stream = asm.GetManifestResourceStream(res);
                    var song = MusicDecoder.LoadMp3(stream);
                    // Publishing through the volatile field is the only link back to the main
                    // thread.
                    _decoded = song;
                    Plugin.Log.LogInfo(
                        $"[{PluginInfo.PLUGIN_NAME}] Bouncy Hatch music: built-in 'Niko B - Why's this dealer', " +
                        $"{song.Length:F1}s. Put your own music.mp3 in {mods} to replace it.");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[{PluginInfo.PLUGIN_NAME}] Bouncy Hatch: built-in track failed: {ex.Message}");
                }
            }) { IsBackground = true, Name = "BouncyHatchMusic" }.Start();
            return;
        }

        new Thread(() =>
        {
            try
            {
                // On failure, only the error is logged. _decoded stays null and, since
                // _musicLoadTried is already true, the music stays silent for this manager.
                var song = MusicDecoder.Load(found);
                _decoded = song;
                Plugin.Log.LogInfo(
                    $"[{PluginInfo.PLUGIN_NAME}] Bouncy Hatch music decoded: {Path.GetFileName(found)}, " +
                    $"{song.Length:F1}s, {song.SampleRate} Hz, {song.Channels} ch.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[{PluginInfo.PLUGIN_NAME}] Bouncy Hatch: couldn't decode {found}: {ex.Message}");
            }
        }) { IsBackground = true, Name = "BouncyHatchDecode" }.Start();
    }

    // ---------------------------------------------------- selection picker

    /// <summary>True while the car customisation selector is open.</summary>
    private static bool InCarSelection()
    {
        // The selector counts as open only while its root container is active in the hierarchy.
        foreach (var sel in UnityEngine.Object.FindObjectsOfType<global::UI.UnlockableContentGrid.UnlockablePlayerCustomizationSelector>())
        {
            if (sel != null && sel.rootContainer != null && sel.rootContainer.activeInHierarchy)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Two clickable pills at bottom centre: Stock and Yaris.</summary>
    private static Rect PickerRect(int i)
    {
        const float w = 150f, h = 44f, gap = 10f;
        float total = w * 2 + gap;
        // The two 150 px pills with a 10 px gap span 310 px, centred. On a 1920 px wide screen,
        // pill 0 starts at x = 805 and pill 1 at x = 965. Both tops sit at Screen.height − 114,
        // leaving 70 px below.
        return new Rect((Screen.width - total) * 0.5f + i * (w + gap), Screen.height - h - 70f, w, h);
    }

    private void UpdatePicker()
    {
        if (Time.unscaledTime >= _nextPickerCheck)
        {
            _nextPickerCheck = Time.unscaledTime + 0.25f;
            _pickerVisible = InCarSelection();
        }

        if (!_pickerVisible)
        {
            return;
        }

        var mouse = Mouse.current;
        if (mouse == null || !mouse.leftButton.wasPressedThisFrame)
        {
            return;
        }

        Vector2 p = mouse.position.ReadValue();
        // Input System positions start at the bottom-left and IMGUI rectangles at the top-left, so
        // y is flipped before the hit test.
        var guiPos = new Vector2(p.x, Screen.height - p.y);
        if (PickerRect(0).Contains(guiPos))
        {
            SetYaris(false);
        }
        else if (PickerRect(1).Contains(guiPos))
        {
            SetYaris(true);
        }
    }

    private static void SetYaris(bool on)
    {
        // Clicking the pill already selected changes nothing and logs nothing.
        if (OnForMe.Value == on)
        {
            return;
        }

        OnForMe.Value = on;
        Plugin.Log.LogInfo($"[{PluginInfo.PLUGIN_NAME}] Car model: {(on ? "Yaris" : "Stock")}");
    }

    private void OnGUI()
    {
        if (!_pickerVisible)
        {
            return;
        }

        // Textures and styles are created once, on the first visible GUI call, and reused
        // afterwards.
        if (_onStyle == null)
        {
            _onTex = Solid(new Color(0.98f, 0.78f, 0.12f, 0.95f));
            _offTex = Solid(new Color(0.08f, 0.08f, 0.1f, 0.8f));
            _onStyle = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = 20, fontStyle = FontStyle.Bold };
            _onStyle.normal.background = _onTex;
            _onStyle.normal.textColor = Color.black;
            _offStyle = new GUIStyle { alignment = TextAnchor.MiddleCenter, fontSize = 20, fontStyle = FontStyle.Bold };
            _offStyle.normal.background = _offTex;
            _offStyle.normal.textColor = Color.white;
        }

        bool yaris = OnForMe.Value;
        var box = PickerRect(0);
        // The heading sits 26 px above the pills and spans both of them: 2 × 150 + 10 px.
        GUI.Label(new Rect(box.x, box.y - 26f, box.width * 2 + 10f, 24f),
                  new GUIContent("CAR MODEL  (click, or F7)"), _offStyle);
        // The selected choice gets the yellow style, and the other gets the dark one.
        GUI.Box(box, new GUIContent("Stock"), yaris ? _offStyle : _onStyle);
        GUI.Box(PickerRect(1), new GUIContent("Yaris"), yaris ? _onStyle : _offStyle);
    }

    private static Texture2D Solid(Color c)
    {
        // A 1×1 texture, stretched by IMGUI to fill each pill's background.
        var t = new Texture2D(1, 1);
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }

    private void OnDestroy()
    {
        var nm = NetworkManager.Singleton;
        if (nm != null)
        {
            // Unsubscribes so the NetworkManager no longer calls back into a destroyed component.
            nm.OnClientConnectedCallback -= OnClientConnected;
        }

        // Cleared only if no newer manager has replaced this one.
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
