/*
 * Samples the position and rotation of nearby loose Rigidbodies into per-body tracks at a fixed 20
 * Hz, then replays them by making those bodies kinematic and writing interpolated poses to them.
 * Tick is the single per-frame entry point: it samples while recording, and it advances the
 * playhead and calls Apply while playing or paused. The transport calls (StartRecording, Play,
 * Stop, ScrubTo, Clear) only change Mode, the playhead and physics ownership. CapturePhysics must
 * run before bodies are driven and RestorePhysics after, so each body's saved kinematic, gravity
 * and interpolation settings are handed back exactly once. Save and Load write and read a binary
 * clip, and Load rebinds its tracks to live bodies by hierarchy path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BoneLib;
using UnityEngine;

namespace WorldTimeline;

/// <summary>
/// Records the physics state of every dynamic Rigidbody in the scene at a fixed 20 Hz,
/// then plays the recording back by driving those bodies kinematically. Scrubbing works by
/// updating the playhead directly. A recording can be saved to and loaded from a file.
/// </summary>
public sealed class TimelineSystem
{
    /// <summary>
    /// StartRecording leads to Recording. StopRecording or the frame cap leads to Idle, or to Empty
    /// if fewer than two frames exist. Play moves Idle to Playing and toggles between Playing and
    /// Paused. ScrubTo always lands in Paused. Stop, RestorePhysics and the end of a non-looping
    /// clip fall back to Idle or Empty.
    /// </summary>
    public enum TimelineMode
    {
        /// <summary>Nothing recorded, nothing loaded.</summary>
        Empty,

        /// <summary>Actively sampling the scene.</summary>
        Recording,

        /// <summary>A clip is loaded but not playing; the playhead holds still.</summary>
        Idle,

        /// <summary>The clip is playing forward.</summary>
        Playing,

        /// <summary>The clip is stopped mid-way; play resumes from here.</summary>
        Paused,
    }

    // ------------------------------------------------------------ Constants

    public const float SampleRate = 20f;
    /// <summary>
    /// 0.05 seconds between samples; Duration and Apply convert between seconds and frame indices
    /// with this value and SampleRate.
    /// </summary>
    public const float SampleInterval = 1f / SampleRate;

    /// <summary>The expectation is about one minute of action, so recording caps there.</summary>
    public const float MaxDurationSeconds = 60f;

    /// <summary>Hard ceiling on how many physics bodies a clip tracks.</summary>
    public const int MaxBodies = 1000;

    /// <summary>Hard ceiling on samples stored per body.</summary>
    public const int MaxFrames = (int)(MaxDurationSeconds * SampleRate) + 1;

    /// <summary>How often (seconds) the recorder scans for bodies that appeared mid-recording.</summary>
    private const float RescanInterval = 3f;

    // --------------------------------------------------------- File format

    private const int Magic = 0x574C544D; // "WLTM"
    /// <summary>
    /// Load rejects any file whose version differs, so a change to the layout written by Save needs
    /// a new value here.
    /// </summary>
    private const int FormatVersion = 1;

    /// <summary>Upper bounds accepted when reading a clip file.</summary>
    private const int MaxSaveFrames = 200000;
    /// <summary>
    /// Load separately caps the product of tracks and frames at three million.
    /// </summary>
    private const int MaxSaveTracks = 10000;

    /// <summary>
    /// One Track per recorded body; after each snapshot every track holds exactly _frameCount
    /// positions and rotations, which Apply relies on when it indexes them.
    /// </summary>
    private readonly List<Track> _tracks = new();
    /// <summary>
    /// Instance IDs of bodies already in _tracks, so the periodic rescan never adds the same body
    /// twice.
    /// </summary>
    private readonly HashSet<int> _trackedIds = new();

    /// <summary>
    /// Number of samples taken; one frame is a single instant, so a clip needs at least two to have
    /// any length.
    /// </summary>
    private int _frameCount;
    /// <summary>
    /// Unspent recording time carried between ticks, so samples stay on the 20 Hz grid whatever the
    /// frame rate.
    /// </summary>
    private float _sampleAccumulator;
    /// <summary>
    /// Time since the last scan for new bodies while recording.
    /// </summary>
    private float _rescanClock;

    /// <summary>Layer the player rig lives on. Its bodies belong to the character, not to the world, so they are never recorded.</summary>
    private const int PlayerLayer = 8;

    // ---------------------------------------------------------- Public API

    public TimelineMode Mode { get; private set; } = TimelineMode.Empty;

    /// <summary>Current position within the clip, in seconds.</summary>
    public float Playhead { get; private set; }

    /// <summary>
    /// Playback rate multiplier. 1.0 is real time, 0.5 is half speed, 2.0 is double speed.
    /// The recording itself is always captured at 20 Hz; speed only changes how fast the
    /// playhead advances through it.
    /// </summary>
    public float Speed { get; set; } = 1f;

    /// <summary>
    /// When true, playback wraps to the start instead of stopping at the end.
    /// </summary>
    public bool Loop { get; set; }

    public int FrameCount => _frameCount;

    /// <summary>
    /// N frames span N-1 intervals: 1201 frames (the MaxFrames cap) give 1200 × 0.05 = 60 seconds,
    /// and a single frame gives zero.
    /// </summary>
    public float Duration => _frameCount <= 1 ? 0f : (_frameCount - 1) * SampleInterval;

    /// <summary>
    /// Two frames are the minimum that can be interpolated between, so a one-snapshot recording
    /// counts as no clip.
    /// </summary>
    public bool HasClip => _frameCount > 1;

    public bool IsRecording => Mode == TimelineMode.Recording;

    public int TrackCount => _tracks.Count;

    public string ModeLabel => Mode switch
    {
        TimelineMode.Recording => "RECORDING",
        TimelineMode.Playing => "PLAYING",
        TimelineMode.Paused => "PAUSED",
        TimelineMode.Idle => "CLIP READY",
        _ => "NO CLIP",
    };

    /// <summary>
    /// Each mode shows its playhead or duration together with the key for the matching transport
    /// action.
    /// </summary>
    public string StatusLine => Mode switch
    {
        TimelineMode.Recording => TrackCount + " bodies | " + Duration.ToString("0.0") + "s | F8 to stop",
        TimelineMode.Playing => Playhead.ToString("0.00") + "s / " + Duration.ToString("0.00") + "s | " + TrackCount + " bodies",
        TimelineMode.Paused => Playhead.ToString("0.00") + "s / " + Duration.ToString("0.00") + "s | drag or use Left/Right",
        TimelineMode.Idle => Duration.ToString("0.0") + "s clip | " + TrackCount + " bodies | F9 to play",
        _ => "F8 record | F9 play | F10 stop | F7 hides this bar",
    };

    /// <summary>Most recent failure from a load or save, or an empty string.</summary>
    public string LastError { get; private set; } = string.Empty;

    // ------------------------------------------------------------ Frame loop

    /// <summary>Drives recording sampling and playback. Call once per frame.</summary>
    public void Tick(float deltaTime, Transform? playerRoot)
    {
        // A negative delta would run the playhead and the sample accumulator backwards, so it is
        // treated as no time passing.
        if (deltaTime < 0f)
        {
            deltaTime = 0f;
        }

        switch (Mode)
        {
            case TimelineMode.Recording:
                TickRecording(deltaTime, playerRoot);
                break;
            case TimelineMode.Playing:
                TickPlayback(deltaTime);
                break;
            case TimelineMode.Paused:
                // The playhead may have been moved by scrubbing; keep the scene in step.
                Apply(Playhead);
                break;
        }
    }

    private void TickRecording(float deltaTime, Transform? playerRoot)
    {
        // The clock keeps its remainder after each rescan, so scans stay three seconds apart even
        // when a tick overshoots.
        _rescanClock += deltaTime;
        if (_rescanClock >= RescanInterval)
        {
            _rescanClock -= RescanInterval;
            // fillHistory pads bodies found mid-recording back to frame zero, so their tracks stay
            // the same length as the rest.
            AddNewBodies(playerRoot, fillHistory: true);
        }

        _sampleAccumulator += deltaTime;
        // A long frame can owe several samples: with 0.12 seconds accumulated, two snapshots are
        // taken and 0.02 carries over to the next tick. The MaxFrames test stops the loop at the
        // cap.
        while (_sampleAccumulator >= SampleInterval && _frameCount < MaxFrames)
        {
            _sampleAccumulator -= SampleInterval;
            TakeSnapshot();
        }

        // Recording ends by itself once the 1201-frame cap is reached, leaving the clip Idle at
        // its end.
        if (_frameCount >= MaxFrames)
        {
            StopRecording();
        }
    }

    private void TickPlayback(float deltaTime)
    {
        if (deltaTime > 0f)
        {
            // Speed scales elapsed time, with a floor of 0.01 so zero or negative speeds still
            // creep forward: a 0.016 s frame at Speed 2 moves the playhead 0.032 s.
            Playhead += deltaTime * Mathf.Max(0.01f, Speed);

            if (Playhead >= Duration)
            {
                // Repeat wraps the overshoot, so with a 10-second clip a playhead of 10.3 resumes
                // at 0.3. Clips under a millisecond long are not looped.
                if (Loop && Duration > 0.001f)
                {
                    Playhead = Mathf.Repeat(Playhead, Duration);
                }
                else
                {
                    // At the end of a non-looping clip the bodies are posed at the final frame
                    // first and only then returned to physics, so they are released from where the
                    // clip ends.
                    Playhead = Duration;
                    Apply(Playhead);
                    RestorePhysics();
                    Mode = HasClip ? TimelineMode.Idle : TimelineMode.Empty;
                    return;
                }
            }
        }

        // Applied on every playing tick, including zero-delta ones, so the bodies are held at the
        // playhead even when time does not advance.
        Apply(Playhead);
    }

    // ------------------------------------------------------------ Recording

    public void StartRecording(Transform? playerRoot)
    {
        // Calling this while recording acts as a toggle and ends the recording instead of starting
        // another.
        if (Mode == TimelineMode.Recording)
        {
            StopRecording();
            return;
        }

        // Recording requires physics to be live again, and the clip being replaced must come too.
        RestorePhysics();
        // This also empties _trackedIds, so the initial scan below treats every body as new.
        ClearClipData();
        LastError = string.Empty;

        // No history fill is needed here because no frames exist yet.
        AddNewBodies(playerRoot, fillHistory: false);

        Mode = TimelineMode.Recording;
        // Frame zero is captured at the moment recording starts; Tick adds the rest from the next
        // frame on.
        TakeSnapshot();
    }

    public void StopRecording()
    {
        if (Mode != TimelineMode.Recording)
        {
            return;
        }

        // The playhead sits at the end of the finished take, so a following Play rewinds to the
        // start.
        Mode = HasClip ? TimelineMode.Idle : TimelineMode.Empty;
        Playhead = Duration;
    }

    // --------------------------------------------------------- Transport

    public void Play()
    {
        // No effect while recording or with fewer than two frames.
        if (!HasClip || Mode == TimelineMode.Recording)
        {
            return;
        }

        // Play doubles as a pause toggle while playing.
        if (Mode == TimelineMode.Playing)
        {
            Mode = TimelineMode.Paused;
            return;
        }

        // Resuming keeps the bodies under timeline control.
        if (Mode == TimelineMode.Paused)
        {
            // Paused bodies are still kinematic with their settings saved, so resuming skips
            // CapturePhysics, which would overwrite the saved settings with the kinematic ones.
            Mode = TimelineMode.Playing;
            return;
        }

        // Starting fresh: from the top if we were at the end.
        if (Playhead >= Duration - 0.001f)
        {
            // The 0.001 tolerance treats a playhead within a millisecond of the end as finished,
            // so Play after a recording or a completed run restarts from zero.
            Playhead = 0f;
        }

        // From Idle the bodies are under normal physics; their settings are saved and they are
        // made kinematic before the first pose is written.
        CapturePhysics();
        Mode = TimelineMode.Playing;
        Apply(Playhead);
    }

    public void Pause()
    {
        if (Mode == TimelineMode.Playing)
        {
            // Pausing keeps physics captured; only Stop, Clear, StartRecording, Load or the end of
            // a non-looping clip hand bodies back.
            Mode = TimelineMode.Paused;
        }
    }

    /// <summary>Stop playback and enter scrubbable mode at the current position.</summary>
    public void Stop()
    {
        if (Mode == TimelineMode.Playing || Mode == TimelineMode.Paused)
        {
            // RestorePhysics also drops Mode to Idle or Empty; the last line sets the same result
            // for the other modes.
            RestorePhysics();
        }

        if (HasClip)
        {
            // Keeps the playhead where playback stopped, clamped into the clip.
            Playhead = Mathf.Min(Playhead, Duration);
        }
        else
        {
            Playhead = 0f;
        }

        Mode = HasClip ? TimelineMode.Idle : TimelineMode.Empty;
    }

    /// <summary>
    /// Move the playhead. This is the scrubber: it works while playing or while idle,
    /// by just setting the playhead and re-applying body positions.
    /// </summary>
    public void ScrubTo(float time)
    {
        if (!HasClip || Mode == TimelineMode.Recording)
        {
            return;
        }

        // Only a switch from normal physics needs capturing; in Playing or Paused the original
        // settings are already saved and must not be overwritten.
        if (Mode == TimelineMode.Idle || Mode == TimelineMode.Empty)
        {
            CapturePhysics();
        }

        // Scrubbing always leaves playback stopped.
        Mode = TimelineMode.Paused;
        // Out-of-range times are clamped: -1 becomes 0, and anything past the end becomes
        // Duration.
        Playhead = Mathf.Clamp(time, 0f, Duration);
        Apply(Playhead);
    }

    public void Clear()
    {
        // Physics is restored before the tracks are discarded, because the saved settings live on
        // the tracks and would be lost with them.
        RestorePhysics();
        ClearClipData();
        LastError = string.Empty;
        Playhead = 0f;
        Mode = TimelineMode.Empty;
    }

    /// <summary>
    /// Resets clip storage only; callers handle physics, Mode, Playhead and LastError around it.
    /// </summary>
    private void ClearClipData()
    {
        _tracks.Clear();
        _trackedIds.Clear();
        _frameCount = 0;
        _sampleAccumulator = 0f;
        _rescanClock = 0f;
    }

    // ---------------------------------------------------------- Body tracking

    /// <summary>
    /// Collect Rigidbodies that are not yet tracked. If fillHistory is true (mid-recording
    /// appearance), pad the new track with the current pose for every frame already recorded,
    /// so it lines up with the clip instead of starting at frame zero.
    /// </summary>
    private void AddNewBodies(Transform? playerRoot, bool fillHistory)
    {
        // Once 1000 bodies are tracked, a rescan returns at once without querying the scene.
        if (_tracks.Count >= MaxBodies)
        {
            return;
        }

        Rigidbody[] found;
        try
        {
            // This overload returns only active objects, so disabled bodies are never tracked.
            found = UnityEngine.Object.FindObjectsOfType<Rigidbody>();
        }
        catch (Exception ex)
        {
            LastError = "FindObjectsOfType failed: " + ex.Message;
            return;
        }

        // Bodies under whatever either hand holds are left out of tracking.
        HashSet<int> heldIds = CollectHeldBodies();

        Vector3 playerPos = Vector3.zero;
        // Without a player root, distances are measured from the world origin.
        if (playerRoot != null)
        {
            try { playerPos = playerRoot.position; } catch { }
        }

        var candidates = new List<Candidate>();
        for (int i = 0; i < found.Length; i++)
        {
            Rigidbody rb = found[i];
            if (rb == null)
            {
                continue;
            }

            int id;
            // The instance ID is the identity used for deduplication here, in _trackedIds and in
            // the held set.
            try { id = rb.GetInstanceID(); } catch { continue; }

            if (_trackedIds.Contains(id) || heldIds.Contains(id))
            {
                continue;
            }

            try
            {
                if (rb.gameObject.layer == PlayerLayer)
                {
                    continue;
                }

                // Catches rig bodies that sit under the player root on layers other than the
                // player layer.
                if (playerRoot != null && rb.transform.IsChildOf(playerRoot))
                {
                    continue;
                }

                // Squared distance avoids a square root and sorts in the same order as true
                // distance.
                float distance = (rb.position - playerPos).sqrMagnitude;
                candidates.Add(new Candidate { Body = rb, Distance = distance });
            }
            catch
            {
                // Body can be destroyed during iteration; ignore it this pass.
            }
        }

        // Closest bodies first, so the 1000-body cap keeps the action and drops ambient junk.
        candidates.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        // The nearest candidates fill whatever room remains under MaxBodies; the rest are dropped.
        for (int i = 0; i < candidates.Count && _tracks.Count < MaxBodies; i++)
        {
            // Body is non-null for every candidate, because null bodies were skipped above.
            AddTrack(candidates[i].Body!, fillHistory);
        }
    }

    private void AddTrack(Rigidbody rb, bool fillHistory)
    {
        var track = new Track { Body = rb };
        try
        {
            // The hierarchy path is the only identity written to file, and Load uses it to find
            // the body again.
            track.Path = GetHierarchyPath(rb.transform);
        }
        catch
        {
            // Falls back to the bare object name if walking the hierarchy throws.
            track.Path = rb.name;
        }

        // A body that appears when 37 frames exist gets 37 copies of its current pose, so the next
        // snapshot lands at index 37 like every other track. If reading the pose throws, the
        // padding is the origin with no rotation.
        if (fillHistory && _frameCount > 0)
        {
            Vector3 pos = Vector3.zero;
            Quaternion rot = Quaternion.identity;

            try
            {
                pos = rb.position;
                rot = rb.rotation;
            }
            catch { }

            for (int i = 0; i < _frameCount; i++)
            {
                track.Positions.Add(pos);
                track.Rotations.Add(rot);
            }
        }

        _tracks.Add(track);

        try
        {
            _trackedIds.Add(rb.GetInstanceID());
        }
        catch { }
    }

    // ------------------------------------------------------------- Sampling

    private void TakeSnapshot()
    {
        // Every track gains exactly one entry per call, whatever happens to its body, which keeps
        // all tracks at _frameCount entries.
        for (int i = 0; i < _tracks.Count; i++)
        {
            Track track = _tracks[i];
            Rigidbody? rb = track.Body;
            bool captured = false;

            // A destroyed body compares equal to null under Unity's equality operator, so it falls
            // through to the hold-last-pose branch.
            if (rb != null)
            {
                try
                {
                    Vector3 pos = rb.position;
                    Quaternion rot = rb.rotation;

                    // A NaN pose would corrupt the whole clip, so refuse it outright.
                    if (IsFinite(pos) && IsFinite(rot))
                    {
                        track.Positions.Add(pos);
                        track.Rotations.Add(rot);
                        captured = true;
                    }
                }
                catch { }
            }

            if (!captured)
            {
                // Body went missing: hold its last known pose rather than tearing out of the timeline.
                if (track.Positions.Count > 0)
                {
                    track.Positions.Add(track.Positions[track.Positions.Count - 1]);
                    track.Rotations.Add(track.Rotations[track.Rotations.Count - 1]);
                }
                else
                {
                    // A body with no usable pose yet is stored at the origin with no rotation.
                    track.Positions.Add(Vector3.zero);
                    track.Rotations.Add(Quaternion.identity);
                }
            }
        }

        // Raised only after every track is extended, so Duration includes the new frame when the
        // playhead is moved onto it.
        _frameCount++;

        // Keep the playhead at the live edge so the UI shows the recording growing.
        Playhead = Duration;
    }

    // -------------------------------------------------------- Playback drive

    /// <summary>
    /// Hand every tracked body to the timeline while a clip runs: simulation off, gravity off,
    /// velocities zeroed. Poses are then set directly.
    /// </summary>
    private void CapturePhysics()
    {
        for (int i = 0; i < _tracks.Count; i++)
        {
            Track track = _tracks[i];
            // Cleared first, so a body that is missing or throws is never restored from an older
            // saved state.
            track.HasSavedState = false;

            Rigidbody? rb = track.Body;
            if (rb == null)
            {
                continue;
            }

            try
            {
                // The original settings are kept on the track so that RestorePhysics can put back
                // exactly these values.
                track.SavedIsKinematic = rb.isKinematic;
                track.SavedUseGravity = rb.useGravity;
                track.SavedInterpolation = rb.interpolation;
                track.HasSavedState = true;

                // Kinematic bodies move only through the pose writes in Apply; interpolation is
                // switched off while poses are written directly, and zeroed velocities stop any
                // leftover motion.
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.interpolation = RigidbodyInterpolation.None;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            catch
            {
                track.HasSavedState = false;
            }
        }
    }

    /// <summary>
    /// Hand bodies back to normal physics, restoring exactly what they had. The captured
    /// state is consumed so this cannot run twice on stale data.
    /// </summary>
    private void RestorePhysics()
    {
        for (int i = 0; i < _tracks.Count; i++)
        {
            Track track = _tracks[i];
            // Only bodies captured earlier are touched; every other body keeps the settings it
            // has.
            if (!track.HasSavedState)
            {
                continue;
            }

            Rigidbody? rb = track.Body;
            // The flag is consumed even when the body has since been destroyed, so a later call
            // skips this track.
            track.HasSavedState = false;

            if (rb == null)
            {
                continue;
            }

            try
            {
                rb.isKinematic = track.SavedIsKinematic;
                rb.useGravity = track.SavedUseGravity;
                rb.interpolation = track.SavedInterpolation;
                // Velocities are zeroed and the body is woken, so it resumes simulation from rest
                // at its current pose.
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.WakeUp();
            }
            catch { }
        }

        // Modes that had bodies captured fall back to Idle or Empty; Recording and Idle are left
        // as they are.
        if (Mode == TimelineMode.Playing || Mode == TimelineMode.Paused)
        {
            Mode = HasClip ? TimelineMode.Idle : TimelineMode.Empty;
        }
    }

    private void Apply(float time)
    {
        if (!HasClip)
        {
            return;
        }

        // Time 1.23 s gives sample 24.6, so low is 24, high is 25 and weight is 0.6, placing the
        // body 60% of the way from frame 24 to frame 25. At the end, high is clamped to the last
        // frame and weight is zero.
        float sample = Mathf.Clamp(time * SampleRate, 0f, _frameCount - 1);
        int low = (int)sample;
        int high = Mathf.Min(low + 1, _frameCount - 1);
        float weight = sample - low;

        for (int i = 0; i < _tracks.Count; i++)
        {
            Track track = _tracks[i];
            // Tracks shorter than the clip are skipped rather than indexed past their end.
            if (track.Positions.Count < _frameCount)
            {
                continue;
            }

            Rigidbody? rb = track.Body;
            // Tracks left unbound by a load, and tracks whose body was destroyed, keep their data
            // but drive nothing.
            if (rb == null)
            {
                continue;
            }

            Vector3 pos = high < track.Positions.Count
                ? Vector3.Lerp(track.Positions[low], track.Positions[high], weight)
                : track.Positions[low];

            Quaternion rot = high < track.Rotations.Count
                ? Quaternion.Slerp(track.Rotations[low], track.Rotations[high], weight)
                : track.Rotations[low];

            try
            {
                rb.position = pos;
                rb.rotation = rot;
            }
            catch { }
        }
    }

    // ------------------------------------------------------- Save and load

    public bool Save(string path)
    {
        // Cleared first, so a successful save leaves no stale error.
        LastError = string.Empty;

        if (!HasClip)
        {
            LastError = "There is no clip to save.";
            return false;
        }

        try
        {
            string? dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                // Creates any missing folders on the way to the file.
                Directory.CreateDirectory(dir);
            }

            // FileMode.Create replaces an existing file of the same name.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // Header: magic, version, sample rate as a float, frame count and track count,
                // which Load reads back in this order.
                writer.Write(Magic);
                writer.Write(FormatVersion);
                writer.Write(SampleRate);
                writer.Write(_frameCount);
                writer.Write(_tracks.Count);

                for (int i = 0; i < _tracks.Count; i++)
                {
                    Track track = _tracks[i];
                    // Each track is written as its path, a length-prefixed UTF-8 string, followed
                    // by seven floats per frame (position x, y, z and rotation x, y, z, w), 28
                    // bytes a frame.
                    writer.Write(track.Path ?? string.Empty);

                    for (int f = 0; f < _frameCount; f++)
                    {
                        // Missing frames are written as the origin and identity, so every track in
                        // the file has exactly the frame count of records that Load expects.
                        Vector3 p = f < track.Positions.Count ? track.Positions[f] : Vector3.zero;
                        Quaternion r = f < track.Rotations.Count ? track.Rotations[f] : Quaternion.identity;
                        writer.Write(p.x);
                        writer.Write(p.y);
                        writer.Write(p.z);
                        writer.Write(r.x);
                        writer.Write(r.y);
                        writer.Write(r.z);
                        writer.Write(r.w);
                    }
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            // The exception message becomes LastError, and failure is reported through the false
            // return instead of being rethrown.
            LastError = ex.Message;
            return false;
        }
    }

    public bool Load(string path)
    {
        LastError = string.Empty;

        try
        {
            // The clip is read into locals first, so any exception up to the swap leaves the
            // current clip, mode and physics untouched.
            var loaded = new List<Track>();
            int frames = 0;

            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                int magic = reader.ReadInt32();
                if (magic != Magic)
                {
                    throw new InvalidDataException("Not a World Timeline clip.");
                }

                int version = reader.ReadInt32();
                if (version != FormatVersion)
                {
                    throw new InvalidDataException("Unsupported clip version: " + version);
                }

                float sampleRate = reader.ReadSingle();
                // The tolerance absorbs float rounding; any other rate is refused because Apply
                // assumes 20 Hz.
                if (Math.Abs(sampleRate - SampleRate) > 0.01f)
                {
                    throw new InvalidDataException("Unsupported sample rate: " + sampleRate);
                }

                frames = reader.ReadInt32();
                int trackCount = reader.ReadInt32();

                if (frames < 0 || frames > MaxSaveFrames)
                {
                    throw new InvalidDataException("Bad frame count: " + frames);
                }

                if (trackCount < 0 || trackCount > MaxSaveTracks)
                {
                    throw new InvalidDataException("Bad track count: " + trackCount);
                }

                // Limits the total records read, apart from the per-field caps: 1000 tracks of
                // 1201 frames is 1,201,000 and passes, while 10000 tracks of 1000 frames is
                // refused.
                if ((long)trackCount * frames > 3_000_000L)
                {
                    throw new InvalidDataException("Clip is too large.");
                }

                for (int t = 0; t < trackCount; t++)
                {
                    var track = new Track();
                    track.Path = reader.ReadString();

                    for (int f = 0; f < frames; f++)
                    {
                        var p = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        var r = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        track.Positions.Add(p);
                        track.Rotations.Add(r);
                    }

                    loaded.Add(track);
                }
            }

            // Bind saved body paths back to live Rigidbodies.
            Dictionary<string, Queue<Rigidbody>> map = BuildBindingMap();
            // Tracks whose path has no live match get a null body; they still load and save, but
            // Apply moves nothing for them.
            for (int i = 0; i < loaded.Count; i++)
            {
                loaded[i].Body = TakeBinding(map, loaded[i].Path);
            }

            // Swap clips atomically: the old one is wound down only once the new one is usable.
            RestorePhysics();
            ClearClipData();

            _tracks.AddRange(loaded);
            // Bound bodies are entered into _trackedIds, as they are during recording.
            for (int i = 0; i < _tracks.Count; i++)
            {
                if (_tracks[i].Body != null)
                {
                    try { _trackedIds.Add(_tracks[i].Body!.GetInstanceID()); } catch { }
                }
            }

            // A file with zero or one frame loads successfully but leaves Mode at Empty.
            _frameCount = frames;
            Playhead = 0f;
            Mode = HasClip ? TimelineMode.Idle : TimelineMode.Empty;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Build a path-to-bodies map from the current scene. Several bodies can share one path
    /// name (copies), so each path keeps a queue and bindings are taken in discovery order.
    /// </summary>
    private static Dictionary<string, Queue<Rigidbody>> BuildBindingMap()
    {
        // Ordinal comparison matches paths exactly, case included.
        var map = new Dictionary<string, Queue<Rigidbody>>(StringComparer.Ordinal);

        Rigidbody[] found;
        try
        {
            found = UnityEngine.Object.FindObjectsOfType<Rigidbody>();
        }
        catch
        {
            // A failed scene query yields an empty map, so every loaded track ends up unbound.
            return map;
        }

        for (int i = 0; i < found.Length; i++)
        {
            Rigidbody rb = found[i];
            if (rb == null)
            {
                continue;
            }

            string path;
            try { path = GetHierarchyPath(rb.transform); } catch { continue; }

            if (!map.TryGetValue(path, out Queue<Rigidbody>? queue))
            {
                queue = new Queue<Rigidbody>();
                map[path] = queue;
            }

            // Bodies sharing one path are queued in the order FindObjectsOfType returned them.
            queue.Enqueue(rb);
        }

        return map;
    }

    private static Rigidbody? TakeBinding(Dictionary<string, Queue<Rigidbody>> map, string? path)
    {
        // Tracks with no path never bind.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        if (map.TryGetValue(path, out Queue<Rigidbody>? queue) && queue.Count > 0)
        {
            // Dequeuing binds each live body to at most one track: the nth track with a given path
            // gets the nth body found with it.
            return queue.Dequeue();
        }

        return null;
    }

    // ------------------------------------------------------------- Helpers

    private static HashSet<int> CollectHeldBodies()
    {
        var set = new HashSet<int>();
        AddHeldBodies(set, left: true);
        AddHeldBodies(set, left: false);
        return set;
    }

    private static void AddHeldBodies(HashSet<int> set, bool left)
    {
        try
        {
            GameObject? held = Player.GetObjectInHand(left ? Player.LeftHand : Player.RightHand);
            if (held == null)
            {
                return;
            }

            // Includes inactive children, so every body under the held object is excluded, not
            // only its root.
            Rigidbody[] bodies = held.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] != null)
                {
                    set.Add(bodies[i].GetInstanceID());
                }
            }
        }
        catch
        {
            // BoneLib hand lookup can fail before the rig exists; nothing is excluded then.
        }
    }

    private static string GetHierarchyPath(Transform transform)
    {
        // Built leaf-first by prepending each ancestor, so a body named Wheel under Car under
        // Scene yields "Scene/Car/Wheel".
        var sb = new StringBuilder(transform.name);
        Transform? parent = transform.parent;
        while (parent != null)
        {
            sb.Insert(0, '/');
            sb.Insert(0, parent.name);
            parent = parent.parent;
        }
        return sb.ToString();
    }

    private static bool IsFinite(Vector3 v)
    {
        // Rejects NaN and both infinities in any component.
        return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }

    private static bool IsFinite(Quaternion q)
    {
        return !float.IsNaN(q.x) && !float.IsNaN(q.y) && !float.IsNaN(q.z) && !float.IsNaN(q.w)
            && !float.IsInfinity(q.x) && !float.IsInfinity(q.y) && !float.IsInfinity(q.z) && !float.IsInfinity(q.w);
    }

    /// <summary>
    /// Per-body record holding the live binding, the saved path, the physics settings captured for
    /// playback, and parallel position and rotation samples indexed by frame.
    /// </summary>
    private sealed class Track
    {
        public Rigidbody? Body;
        public string? Path;
        /// <summary>
        /// True only between CapturePhysics and RestorePhysics, and only for a body whose settings
        /// were read successfully.
        /// </summary>
        public bool HasSavedState;
        public bool SavedIsKinematic;
        public bool SavedUseGravity;
        public RigidbodyInterpolation SavedInterpolation;
        public readonly List<Vector3> Positions = new();
        public readonly List<Quaternion> Rotations = new();
    }

    /// <summary>
    /// Sort entry for AddNewBodies; Distance holds the squared distance to the player.
    /// </summary>
    private sealed class Candidate
    {
        public Rigidbody? Body;
        public float Distance;
    }
}
