/*
 * Draws a bottom-of-screen timeline panel with IMGUI and turns clicks on it into calls back into
 * the mod. Draw runs once per OnGUI event. It builds textures and styles on first use, then lays
 * out the title, mode, status line, scrub track, button row and hotkey hint, all scaled from the
 * screen height. Scrubbing reads and writes the passed TimelineSystem directly, and so does the
 * loop toggle. Record, play, stop, clear, save and load go through the static Action hooks that
 * the owner assigns, so the panel holds no timeline logic of its own. Any exception thrown while
 * drawing goes to ErrorLogger.
 */
namespace WorldTimeline
{
    using System;
    using UnityEngine;

    /// <summary>
    /// Draws the timeline panel as a plain OnGUI overlay: a draggable scrub track
    /// that reads as a video timeline (filled progress, tick marks, scrubhead), plus
    /// button row for record / play / stop / loop / clear / save / load.
    /// </summary>
    public static class TimelineUI
    {
        /// <summary>
        /// Set by the owner before the panel is first shown; a null hook makes its button do
        /// nothing when clicked.
        /// </summary>
        public static Action? RecordAction;
        public static Action? PlayAction;
        public static Action? StopAction;
        public static Action? ClearAction;
        public static Action? SaveAction;
        public static Action? LoadAction;

        /// <summary>Optional logger hook for errors raised while drawing.</summary>
        public static Action<Exception>? ErrorLogger;

        private static readonly Color Accent = new Color(0.16f, 0.85f, 0.94f, 1.00f);
        private static readonly Color Danger = new Color(1.00f, 0.28f, 0.28f, 1.00f);

        /// <summary>
        /// True from a MouseDown inside the track until the next MouseUp, so a drag keeps scrubbing
        /// even after the pointer leaves the track.
        /// </summary>
        private static bool _dragging;

        // Clear asks again if not confirmed within a few seconds.
        private static float _confirmClearUntil;

        // Cached once. Textures are created lazily the first time we draw, because
        // GUI is not safe to call outside OnGUI.
        private static Texture2D? _panelTex;
        /// <summary>
        /// All of these are 1x1 solid-colour textures that IMGUI stretches over whatever rectangle
        /// they are drawn into.
        /// </summary>
        private static Texture2D? _trackTex;
        private static Texture2D? _fillTex;
        private static Texture2D? _buttonTex;
        private static Texture2D? _buttonHotTex;
        private static Texture2D? _dangerTex;

        /// <summary>
        /// Shared styles whose fontSize is overwritten every draw from the current scale, so sizes
        /// follow resolution changes without rebuilding the styles.
        /// </summary>
        private static GUIStyle? _title;
        private static GUIStyle? _mode;
        private static GUIStyle? _small;
        private static GUIStyle? _button;
        private static GUIStyle? _buttonDanger;
        private static GUIStyle? _buttonHotStyle;

        /// <summary>
        /// A null timeline draws nothing at all, not even the empty panel.
        /// </summary>
        public static void Draw(TimelineSystem? timeline)
        {
            if (timeline == null) return;

            try
            {
                EnsureStyles();

                // Scales against a 1080-pixel-tall reference. At 1440p the scale is 1.333 and the
                // panel is 208 px tall, and the clamp stops very small or very large screens from
                // going to extremes.
                float scale = Mathf.Clamp(Screen.height / 1080f, 0.72f, 1.90f);

                // Centred and capped at 1120 units. On a 1920x1080 screen the width is min(1896,
                // 1120) = 1120, left is 400 and top is 1080 - 156 - 18 = 906.
                float width = Mathf.Min(Screen.width - 24f * scale, 1120f * scale);
                float height = 156f * scale;
                float left = (Screen.width - width) * 0.5f;
                float top = Screen.height - height - 18f * scale;

                Rect panel = new Rect(left, top, width, height);

                // A lower depth draws on top of other OnGUI windows that have a higher depth.
                GUI.depth = -100;

                GUI.DrawTexture(panel, _panelTex);

                float pad = 16f * scale;

                Rect titleRect = new Rect(left + pad, top + 8f * scale, width - pad * 2f, 26f * scale);
                // Uses the same rectangle as the title on purpose: the title style is left-aligned
                // and the mode style is right-aligned, so the two labels sit at opposite ends of
                // one line.
                Rect modeRect = new Rect(left + pad, top + 8f * scale, width - pad * 2f, 26f * scale);

                _title!.fontSize = Mathf.RoundToInt(19f * scale);
                _mode!.fontSize = Mathf.RoundToInt(14f * scale);
                _small!.fontSize = Mathf.RoundToInt(13f * scale);

                GUI.Label(titleRect, "WORLD TIMELINE", _title);

                // The mode text turns red while recording and is accent-coloured otherwise, and it
                // is set every draw so it follows state changes.
                _mode.normal.textColor = timeline.IsRecording ? Danger : Accent;
                GUI.Label(modeRect, timeline.ModeLabel, _mode);

                GUI.Label(
                    new Rect(left + pad, top + 34f * scale, width - pad * 2f, 20f * scale),
                    timeline.StatusLine,
                    _small);

                Rect track = new Rect(left + pad, top + 60f * scale, width - pad * 2f, 34f * scale);

                DrawTrack(timeline, track, scale);

                Rect buttonRow = new Rect(left + pad, top + 108f * scale, width - pad * 2f, 30f * scale);

                DrawButtons(timeline, buttonRow, scale);

                DrawHotkeyHint(left, top, width, height, scale);
            }
            catch (Exception ex)
            {
                ErrorLogger?.Invoke(ex);
            }
        }

        /// <summary>
        /// Draws the track base, the progress fill, the ticks and the scrubhead in that order, then
        /// handles mouse input. Drawing comes first so the track is still visible on the event
        /// where input is consumed.
        /// </summary>
        private static void DrawTrack(TimelineSystem timeline, Rect track, float s)
        {
            // Track base.
            GUI.DrawTexture(track, _trackTex);

            float duration = timeline.Duration;
            // Clips shorter than a millisecond count as empty, which avoids dividing by zero. A
            // playhead of 5 on a 20 s clip gives 0.25.
            float normalized = duration > 0.001f
                ? Mathf.Clamp01(timeline.Playhead / duration)
                : 0f;

            // Filled portion so far.
            if (normalized > 0f)
            {
                GUI.DrawTexture(
                    new Rect(track.x, track.y, track.width * normalized, track.height),
                    _fillTex);
            }

            // Tick marks every 1s on short clips, every 5s on medium ones, every 10s on long ones.
            Color previous = GUI.color;

            // For example, a 30 s clip gets a step of 5 and ticks at 0, 5, ... 30, which is seven
            // in all.
            float step = duration <= 15f ? 1f : duration <= 40f ? 5f : 10f;

            GUI.color = new Color(1f, 1f, 1f, 0.22f);

            // The 0.01 of slack lets the last tick at the clip end still draw after floating-point
            // accumulation. On an empty clip only a single tick at the left edge is drawn.
            for (float t = 0f; t <= duration + 0.01f; t += step)
            {
                float tickX = track.x + (duration > 0.001f ? (t / duration) * track.width : 0f);

                GUI.DrawTexture(
                    new Rect(tickX, track.y, 1f, track.height),
                    Texture2D.whiteTexture);
            }

            // Scrubhead.
            GUI.color = new Color(1f, 1f, 1f, 0.90f);

            float headX = track.x + track.width * normalized;

            GUI.DrawTexture(
                new Rect(headX - 1f, track.y - 4f * s, 2f, track.height + 8f * s),
                Texture2D.whiteTexture);

            // Restores the tint so later widgets, including the buttons, are not drawn
            // semi-transparent.
            GUI.color = previous;

            // Scrub interaction: click or drag maps the mouse X onto 0..Duration.
            Event e = Event.current;

            // Using the event keeps it from reaching other IMGUI handlers in the same pass.
            if (e == null) return;

            if (e.type == EventType.MouseDown && track.Contains(e.mousePosition))
            {
                _dragging = true;
                ScrubToMouse(timeline, track, e.mousePosition.x);
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && _dragging)
            {
                ScrubToMouse(timeline, track, e.mousePosition.x);
                e.Use();
            }
            else if (e.type == EventType.MouseUp && _dragging)
            {
                _dragging = false;
                e.Use();
            }
        }

        /// <summary>
        /// Maps the pointer onto the clip, for example with the track at x 100 and width 400 and
        /// the mouse at 300: 0.5 of a 20 s clip is ScrubTo(10). It does nothing on an empty clip.
        /// </summary>
        private static void ScrubToMouse(TimelineSystem timeline, Rect track, float mouseX)
        {
            float duration = timeline.Duration;

            if (duration <= 0.001f) return;

            float normalized = Mathf.Clamp01((mouseX - track.x) / track.width);

            timeline.ScrubTo(normalized * duration);
        }

        /// <summary>
        /// Lays out seven equal buttons with six gaps. A 1000-wide row at scale 1 gives each button
        /// (1000 - 36) / 7, about 137.7.
        /// </summary>
        private static void DrawButtons(TimelineSystem timeline, Rect row, float s)
        {
            int fontSize = Mathf.RoundToInt(13f * s);

            _button!.fontSize = fontSize;
            _buttonDanger!.fontSize = fontSize;
            _buttonHotStyle!.fontSize = fontSize;

            float gap = 6f * s;
            float buttonWidth = (row.width - gap * 6f) / 7f;
            float x = row.x;

            // The label and the red style switch while recording, so the same button both starts
            // and stops.
            if (GUI.Button(
                new Rect(x, row.y, buttonWidth, row.height),
                timeline.IsRecording ? "STOP REC" : "REC",
                timeline.IsRecording ? _buttonDanger : _button))
            {
                RecordAction?.Invoke();
            }

            x += buttonWidth + gap;

            if (GUI.Button(
                new Rect(x, row.y, buttonWidth, row.height),
                timeline.Mode == TimelineSystem.TimelineMode.Playing ? "PAUSE" : "PLAY",
                _button))
            {
                PlayAction?.Invoke();
            }

            x += buttonWidth + gap;

            if (GUI.Button(new Rect(x, row.y, buttonWidth, row.height), "STOP", _button))
            {
                StopAction?.Invoke();
            }

            x += buttonWidth + gap;

            // Loop is flipped on the timeline directly rather than through a hook, and the hot
            // style shows when it is on.
            GUIStyle loopStyle = timeline.Loop ? _buttonHotStyle : _button;

            if (GUI.Button(
                new Rect(x, row.y, buttonWidth, row.height),
                timeline.Loop ? "LOOP ON" : "LOOP OFF",
                loopStyle))
            {
                timeline.Loop = !timeline.Loop;
            }

            x += buttonWidth + gap;

            // Destructive action, so it asks for confirmation a second time.
            if (_confirmClearUntil > Time.unscaledTime)
            {
                // During the three-second window this button reads SURE?, and only a second click
                // calls ClearAction. The deadline uses unscaled time so it still runs out when the
                // game's time scale is zero.
                if (GUI.Button(new Rect(x, row.y, buttonWidth, row.height), "SURE?", _buttonDanger))
                {
                    _confirmClearUntil = 0f;
                    ClearAction?.Invoke();
                }
            }
            else if (GUI.Button(new Rect(x, row.y, buttonWidth, row.height), "CLEAR", _button))
            {
                _confirmClearUntil = Time.unscaledTime + 3.0f;
            }

            x += buttonWidth + gap;

            if (GUI.Button(new Rect(x, row.y, buttonWidth, row.height), "SAVE", _button))
            {
                SaveAction?.Invoke();
            }

            x += buttonWidth + gap;

            if (GUI.Button(new Rect(x, row.y, buttonWidth, row.height), "LOAD", _button))
            {
                LoadAction?.Invoke();
            }
        }

        /// <summary>
        /// Temporarily shrinks and dims the shared small style for the bottom hint line, then puts
        /// its normal colour back. The next Draw resets the font size.
        /// </summary>
        private static void DrawHotkeyHint(float x, float y, float width, float height, float s)
        {
            _small!.fontSize = Mathf.RoundToInt(11f * s);
            _small.normal.textColor = new Color(1f, 1f, 1f, 0.55f);

            GUI.Label(
                new Rect(x + 16f * s, y + height - 15f * s, width - 32f * s, 14f * s),
                "F7 HUD   F8 record   F9 play/pause   F10 stop   F11 loop   F5 save   F6 load   arrows scrub",
                _small);

            _small.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
        }

        /// <summary>
        /// Only _button is checked, and it is assigned near the end. If something earlier throws,
        /// everything is rebuilt on the next draw rather than being left half-built.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_button != null) return;

            _panelTex = MakeTexture(new Color(0.035f, 0.045f, 0.065f, 0.94f));
            _trackTex = MakeTexture(new Color(1f, 1f, 1f, 0.09f));
            _fillTex = MakeTexture(new Color(Accent.r, Accent.g, Accent.b, 0.32f));
            _buttonTex = MakeTexture(new Color(1f, 1f, 1f, 0.10f));
            _buttonHotTex = MakeTexture(new Color(Accent.r, Accent.g, Accent.b, 0.55f));
            _dangerTex = MakeTexture(new Color(Danger.r, Danger.g, Danger.b, 0.55f));

            _title = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };

            _title.normal.textColor = Color.white;

            _mode = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleRight
            };

            _mode.normal.textColor = Accent;

            _small = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleLeft
            };

            _small.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
            _small.clipping = TextClipping.Clip;

            _button = MakeButtonStyle(_buttonTex);
            _buttonHotStyle = MakeButtonStyle(_buttonHotTex);
            _buttonDanger = MakeButtonStyle(_dangerTex);
        }

        /// <summary>
        /// The same background is used for every interaction state, so the buttons do not change
        /// look on hover or press, and a zero border stops the 1x1 texture from being sliced.
        /// </summary>
        private static GUIStyle MakeButtonStyle(Texture2D background)
        {
            GUIStyle style = new GUIStyle(GUI.skin.button)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(0, 0, 0, 0)
            };

            style.normal.background = background;
            style.hover.background = background;
            style.active.background = background;
            style.focused.background = background;

            style.normal.textColor = Color.white;
            style.hover.textColor = Color.white;
            style.active.textColor = Color.white;
            style.focused.textColor = Color.white;

            return style;
        }

        /// <summary>
        /// Apply uploads the pixel set by SetPixel to the GPU; without it the texture would not
        /// show the chosen colour.
        /// </summary>
        private static Texture2D MakeTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false)
            {
                // DontSave keeps the cached textures alive across scene loads.
                hideFlags = HideFlags.DontSave
            };

            texture.SetPixel(0, 0, color);
            texture.Apply();

            return texture;
        }
    }
}
