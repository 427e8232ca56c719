/*
 * Builds a BoneMenu page for the world timeline and keeps its labels in step with a
 * TimelineSystem. Build creates the page once. Every button or value change either calls one of
 * the caller's actions or writes straight to the timeline (scrub, speed, loop). Refresh is meant
 * to be polled often: at most ten times a second, and only while the page is open, it reads the
 * timeline's mode, playhead and duration back into the status line, the text progress bar, the
 * button captions and the value elements.
 */
using System;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace WorldTimeline
{
    /// <summary>
    /// BoneMenu page for the world timeline. Every control calls into <see cref="TimelineSystem"/>
    /// or the actions supplied by the caller.
    /// </summary>
    public sealed class TimelineBoneMenu
    {
        /// <summary>
        /// Accent colours the page and the status line when not recording. Danger colours the
        /// status line while recording.
        /// </summary>
        private static readonly Color Accent = new Color(0.16f, 0.85f, 0.94f);
        private static readonly Color Danger = new Color(1f, 0.28f, 0.28f);

        private readonly TimelineSystem _timeline;
        private readonly Action _recordAction;
        private readonly Action _playAction;
        private readonly Action _stopAction;
        private readonly Action _saveAction;
        private readonly Action _loadAction;
        private readonly Action _clearAction;
        private readonly Action<bool> _hudAction;
        private readonly Func<bool> _hudGetter;
        private readonly Action<Exception> _errorLogger;

        private Page _page;
        /// <summary>
        /// Set only after every element has been created, so later Build calls return at once
        /// without adding duplicates.
        /// </summary>
        private bool _built;
        private FunctionElement _status;
        private FunctionElement _bar;
        private FunctionElement _record;
        private FunctionElement _play;
        private FloatElement _playhead;
        private FloatElement _step;
        private IntElement _speed;
        private BoolElement _loop;
        private BoolElement _hud;
        private FunctionElement _save;
        private FunctionElement _load;
        /// <summary>
        /// Unscaled-time deadline for the next Refresh. It starts at zero, so the first call runs
        /// immediately.
        /// </summary>
        private float _nextRefresh;

        public TimelineBoneMenu(TimelineSystem timeline, Action recordAction, Action playAction, Action stopAction,
            Action saveAction, Action loadAction, Action clearAction, Action<bool> hudAction, Func<bool> hudGetter,
            Action<Exception> errorLogger)
        {
            _timeline = timeline;
            _recordAction = recordAction;
            _playAction = playAction;
            _stopAction = stopAction;
            _saveAction = saveAction;
            _loadAction = loadAction;
            _clearAction = clearAction;
            _hudAction = hudAction;
            _hudGetter = hudGetter;
            _errorLogger = errorLogger;
        }

        public Page MenuPage => _page;

        /// <summary>
        /// Returns false when the root menu does not exist yet or creation throws, so the caller
        /// can call again later. It returns true once the page is built.
        /// </summary>
        public bool Build()
        {
            if (_built)
                return true;
            try
            {
                if (Page.Root == null)
                    return false;
                // A page with the same name is reused and emptied instead of adding a second one
                // under the root.
                if (Page.Root.TryGetChildPage("World Timeline", out Page existing))
                {
                    _page = existing;
                    _page.RemoveAll();
                }
                else
                {
                    _page = Page.Root.CreatePage("World Timeline", Accent, 0, true);
                }

                // Status and bar are function elements with no-op actions, used only as text lines
                // whose names Refresh rewrites.
                _status = _page.CreateFunction("NO CLIP", Color.white, () => { });
                _status.SetTooltip("Current state of the world timeline.");

                _bar = _page.CreateFunction(BuildBar(0f, 18), Color.white, () => { });
                _bar.SetTooltip("Visual playhead position. Use the Playhead element below to scrub.");

                _record = _page.CreateFunction("Start Recording", Color.white, _recordAction);
                _record.SetTooltip("Record every rigidbody in the level at 20 Hz. Also F8.");
                _play = _page.CreateFunction("Play", Color.white, _playAction);
                _play.SetTooltip("Play or pause the clip. Also F9.");
                _page.CreateFunction("Stop and Restore Physics", Color.white, _stopAction)
                    .SetTooltip("Stop playback and give the props their physics back. Also F10.");

                // Starts at 0 with a 0.25 s step and a 0 to 60 range. Refresh later replaces the
                // maximum with the clip duration. Each change scrubs the timeline to the new
                // value.
                _playhead = _page.CreateFloat("Playhead (s)", Color.white, 0f, 0.25f, 0f, TimelineSystem.MaxDurationSeconds, value => _timeline.ScrubTo(value));
                _playhead.SetTooltip("Tap + or - to scrub through the clip. The value is seconds.");
                _page.CreateFunction("Rewind to Start", Color.white, () => _timeline.ScrubTo(0f));
                // These buttons pass raw offsets from the current playhead, such as Playhead minus
                // 5 near the start, straight to ScrubTo.
                _page.CreateFunction("Back 5s", Color.white, () => _timeline.ScrubTo(_timeline.Playhead - 5f));
                _page.CreateFunction("Forward 5s", Color.white, () => _timeline.ScrubTo(_timeline.Playhead + 5f));
                _page.CreateFunction("Jump to End", Color.white, () => _timeline.ScrubTo(_timeline.Duration));
                // Default 0.25 matches the playhead's initial increment. The range is 0.05 to 2 s
                // in steps of 0.05.
                _step = _page.CreateFloat("Scrub Step (s)", Color.white, 0.25f, 0.05f, 0.05f, 2f, value =>
                {
                    if (_playhead != null)
                        _playhead.IncrementValue = value;
                });
                _step.SetTooltip("How far one tap of the Playhead +/- moves.");

                // The menu holds a whole percentage and the timeline holds a factor. For example,
                // 150 becomes 1.5, so the 25 to 200 range maps to 0.25 to 2.0.
                _speed = _page.CreateInt("Playback Speed (%)", Color.white, 100, 25, 25, 200, value => _timeline.Speed = value / 100f);
                _speed.SetTooltip("25% to 200% playback speed.");
                _loop = _page.CreateBool("Loop Clip", Color.white, _timeline.Loop, value => _timeline.Loop = value);
                _loop.SetTooltip("Restart at the end. Also F11.");
                // Starts off, and Refresh later overwrites it with whatever the HUD getter
                // reports.
                _hud = _page.CreateBool("Flat HUD (optional)", Color.white, false, _hudAction);
                _hud.SetTooltip("Shows the old bottom-screen bar. Off by default; also F7.");

                _save = _page.CreateFunction("Save Clip", Color.white, _saveAction);
                _save.SetTooltip("Save the clip to UserData\\WorldTimeline\\clip.wtl. Also F5.");
                _load = _page.CreateFunction("Load Clip", Color.white, _loadAction);
                _load.SetTooltip("Load the saved clip. Also F6.");
                _page.CreateFunction("Clear Clip", Color.white, _clearAction).SetTooltip("Throw the current clip away.");

                _built = true;
                return true;
            }
            catch (Exception ex)
            {
                _errorLogger?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// Uses unscaled time so throttling still advances when the game's time scale is zero.
        /// </summary>
        public void Refresh()
        {
            if (_page == null)
                return;
            float now = Time.unscaledTime;
            if (now < _nextRefresh)
                return;
            // The deadline moves forward before the try block, so a refresh that throws still
            // waits 0.1 s before the next attempt.
            _nextRefresh = now + 0.1f;
            try
            {
                // Labels are only rewritten while this page is the one shown.
                if (Menu.CurrentPage != _page)
                    return;
                float duration = _timeline.Duration;
                // The duration guard avoids dividing by zero for an empty clip. For example, a 3 s
                // playhead in a 12 s clip gives 0.25.
                float progress = duration > 0.001f ? _timeline.Playhead / duration : 0f;
                _bar.ElementName = BuildBar(progress, 18);
                _status.ElementName = StatusText();
                _status.ElementColor = _timeline.IsRecording ? Danger : Accent;
                _record.ElementName = _timeline.IsRecording ? "Stop Recording" : "Start Recording";
                _play.ElementName = _timeline.Mode == TimelineSystem.TimelineMode.Playing ? "Pause" : "Play";
                // Keeping the maximum at 0.05 or more stops the range collapsing to zero when
                // there is no clip.
                _playhead.MaxValue = Mathf.Max(0.05f, duration);
                _playhead.Value = _timeline.Playhead;
                _loop.Value = _timeline.Loop;
                // Clamped to the menu's 25 to 200 range before converting. For example, a speed of
                // 1.5 shows 150, and 3.0 shows 200.
                _speed.Value = Mathf.RoundToInt(Mathf.Clamp(_timeline.Speed, 0.25f, 2f) * 100f);
                if (_hud != null && _hudGetter != null)
                    _hud.Value = _hudGetter();
            }
            catch (Exception ex)
            {
                _errorLogger?.Invoke(ex);
            }
        }

        /// <summary>
        /// Recording and Idle show the duration and body count, while Playing and Paused show
        /// playhead over duration, all to one decimal. Any other mode shows NO CLIP.
        /// </summary>
        private string StatusText()
        {
            switch (_timeline.Mode)
            {
                case TimelineSystem.TimelineMode.Recording:
                    return "RECORDING  " + _timeline.Duration.ToString("0.0") + "s  |  " + _timeline.TrackCount + " bodies";
                case TimelineSystem.TimelineMode.Playing:
                    return "PLAYING  " + _timeline.Playhead.ToString("0.0") + "/" + _timeline.Duration.ToString("0.0") + "s";
                case TimelineSystem.TimelineMode.Paused:
                    return "PAUSED  " + _timeline.Playhead.ToString("0.0") + "/" + _timeline.Duration.ToString("0.0") + "s";
                case TimelineSystem.TimelineMode.Idle:
                    return "CLIP READY  " + _timeline.Duration.ToString("0.0") + "s  |  " + _timeline.TrackCount + " bodies";
                default:
                    return "NO CLIP";
            }
        }

        /// <summary>
        /// Returns cells plus two characters. For example, progress 0.5 with 18 cells fills 9,
        /// giving "[#########---------]". Progress outside 0 to 1 is clamped, so the bar is never
        /// over-full.
        /// </summary>
        private static string BuildBar(float progress, int cells)
        {
            int filled = Mathf.RoundToInt(Mathf.Clamp01(progress) * cells);
            char[] chars = new char[cells + 2];
            chars[0] = '[';
            chars[cells + 1] = ']';
            for (int i = 0; i < cells; i++)
                chars[i + 1] = i < filled ? '#' : '-';
            return new string(chars);
        }
    }
}
