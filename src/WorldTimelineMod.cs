/*
 * Acts as the mod's entry point. It owns a single TimelineSystem and connects it to hotkeys, the
 * IMGUI panel, a BoneMenu page and on-screen notifications. Each frame, OnUpdate first clears the
 * clip if the active scene changed, then reads hotkeys and retries the menu build if needed.
 * OnLateUpdate then advances the timeline with the player rig's transform and refreshes the menu.
 * Every input path (keys, panel buttons, menu entries) ends in the same private handlers, so
 * behaviour stays the same whichever one the player uses. Per-frame errors are caught and logged
 * through a shared five-second throttle.
 */
[assembly: MelonLoader.MelonInfo(typeof(WorldTimeline.WorldTimelineMod), "World Timeline", "1.1.0", "World Timeline developers")]

namespace WorldTimeline
{
    using System;
    using System.IO;
    using BoneLib;
    using BoneLib.Notifications;
    using MelonLoader;
    using MelonLoader.Utils;
    using UnityEngine;

    /// <summary>
    /// World Timeline: a VCR for a room or a whole level.
    ///
    /// The mod records a timeline around the player rig, then replays that
    /// timeline back over the live scene.
    ///
    /// Controls
    ///   F7   show or hide the timeline HUD
    ///   F8   start or stop recording
    ///   F9   play or pause playback
    ///   F10  stop playback and return to the live scene
    ///   F11  toggle loop
    ///   F5   save the current clip to disk
    ///   F6   load the saved clip from disk
    /// </summary>
    public sealed class WorldTimelineMod : MelonMod
    {
        private TimelineSystem? _timeline;
        private TimelineBoneMenu? _boneMenu;
        /// <summary>
        /// Clips live at a fixed path under the MelonLoader user data folder, so each save
        /// overwrites the previous one.
        /// </summary>
        private string _clipPath = string.Empty;
        private bool _hudVisible;
        private bool _menuBuilt;
        /// <summary>
        /// All three error loggers share this one throttle, so an error from one source can mute a
        /// different error for up to five seconds.
        /// </summary>
        private float _nextErrorLogTime;
        /// <summary>
        /// int.MinValue means no scene has been seen yet, so the first scene seen is recorded
        /// without clearing anything.
        /// </summary>
        private int _sceneHandle = int.MinValue;

        public override void OnInitializeMelon()
        {
            _timeline = new TimelineSystem();

            _clipPath = Path.Combine(
                MelonEnvironment.UserDataDirectory,
                "WorldTimeline",
                "clip.wtl");

            // The panel's hooks are wired here, before the HUD can be shown, so its buttons call
            // the same handlers as the hotkeys.
            TimelineUI.RecordAction = ToggleRecording;
            TimelineUI.PlayAction = TogglePlayback;
            TimelineUI.StopAction = StopPlayback;
            TimelineUI.ClearAction = ClearClip;
            TimelineUI.SaveAction = SaveClip;
            TimelineUI.LoadAction = LoadClip;
            TimelineUI.ErrorLogger = LogUiError;

            // The BoneMenu page is built when the UI rig is created and
            // retried from OnUpdate until it succeeds.
            Hooking.OnUIRigCreated += OnUiRigCreated;
            // Leaving a level clears the clip, along with the scene-handle check in OnUpdate.
            Hooking.OnLevelUnloaded += OnLevelUnloaded;

            LoggerInstance.Msg("World Timeline 1.1.0 loaded.");
            LoggerInstance.Msg("Open the wrist menu (BoneMenu) and choose World Timeline.");
            LoggerInstance.Msg("Hotkeys: F8 record, F9 play/pause, F10 stop, F11 loop, F5/F6 save/load, F7 optional flat HUD.");
            LoggerInstance.Msg("Clips are written to " + _clipPath);
        }

        /// <summary>
        /// Unsubscribes from the game hooks first so no callback can reach this mod while it is
        /// shutting down.
        /// </summary>
        public override void OnDeinitializeMelon()
        {
            Hooking.OnUIRigCreated -= OnUiRigCreated;
            Hooking.OnLevelUnloaded -= OnLevelUnloaded;

            try
            {
                _timeline?.Stop();
            }
            catch
            {
                // Never let a failed cleanup take the game down.
            }
        }

        /// <summary>
        /// The scene check runs before the hotkeys, so a key pressed on the frame a scene changes
        /// acts on the already-cleared timeline.
        /// </summary>
        public override void OnUpdate()
        {
            try
            {
                TimelineSystem? timeline = _timeline;

                if (timeline == null) return;

                TrackActiveScene(timeline);

                HandleHotkeys();

                // Keeps retrying every frame until Build reports success, because the UI rig may
                // not exist yet.
                if (!_menuBuilt)
                {
                    TryBuildMenu();
                }
            }
            catch (Exception ex)
            {
                LogUpdateError(ex);
            }
        }

        public override void OnLateUpdate()
        {
            try
            {
                TimelineSystem? timeline = _timeline;

                if (timeline == null) return;

                // Runs in LateUpdate so it works with positions after the game's Update has moved
                // things this frame. The player root may be null when no rig is loaded.
                timeline.Tick(Time.deltaTime, GetPlayerRoot());

                _boneMenu?.Refresh();
            }
            catch (Exception ex)
            {
                LogUpdateError(ex);
            }
        }

        public override void OnGUI()
        {
            // OnGUI fires several times per frame (layout, repaint, input), so the panel is drawn
            // and takes input only while the HUD is toggled on.
            if (!_hudVisible) return;

            TimelineUI.Draw(_timeline);
        }

        /// <summary>
        /// Scene loads reset transform references, so any recording is thrown
        /// away the moment the active scene changes rather than replaying garbage.
        /// </summary>
        private void TrackActiveScene(TimelineSystem system)
        {
            // If the active scene cannot be read, the stored handle is left as it is and nothing
            // is cleared.
            int handle;

            try
            {
                handle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            }
            catch
            {
                return;
            }

            if (_sceneHandle == int.MinValue)
            {
                _sceneHandle = handle;
                return;
            }

            if (handle != _sceneHandle)
            {
                _sceneHandle = handle;
                system.Clear();
            }
        }

        private void HandleHotkeys()
        {
            if (Input.GetKeyDown(KeyCode.F7)) _hudVisible = !_hudVisible;
            if (Input.GetKeyDown(KeyCode.F8)) ToggleRecording();
            if (Input.GetKeyDown(KeyCode.F9)) TogglePlayback();
            if (Input.GetKeyDown(KeyCode.F10)) StopPlayback();
            // Loop is flipped on the timeline directly here, just as the panel's loop button does.
            if (Input.GetKeyDown(KeyCode.F11)) _timeline!.Loop = !_timeline.Loop;
            if (Input.GetKeyDown(KeyCode.F5)) SaveClip();
            if (Input.GetKeyDown(KeyCode.F6)) LoadClip();

            // Playback scrubbing, handy in-headset without opening the panel.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) _timeline!.ScrubTo(_timeline.Playhead - 0.25f);
            // Each arrow press moves the playhead by a quarter second from its current value. Home
            // and End jump to 0 and to the clip duration.
            if (Input.GetKeyDown(KeyCode.RightArrow)) _timeline!.ScrubTo(_timeline.Playhead + 0.25f);
            if (Input.GetKeyDown(KeyCode.Home)) _timeline!.ScrubTo(0f);
            if (Input.GetKeyDown(KeyCode.End)) _timeline!.ScrubTo(_timeline.Duration);
        }

        /// <summary>
        /// Stopping reports the length using "0.0", so 12.345 s shows as 12.3. Starting needs a
        /// player rig, which is also the root passed to StartRecording.
        /// </summary>
        private void ToggleRecording()
        {
            if (_timeline!.Mode == TimelineSystem.TimelineMode.Recording)
            {
                _timeline.StopRecording();
                Notify("Recorded " + _timeline.Duration.ToString("0.0") + "s from " + _timeline.TrackCount + " bodies.", NotificationType.Success);
                return;
            }

            Transform? root = GetPlayerRoot();

            if (root == null)
            {
                Notify("Load into a level before recording.", NotificationType.Warning);
                return;
            }

            _timeline.StartRecording(root);
            Notify("Recording. F8 or the wrist menu stops it.", NotificationType.Information);
        }

        /// <summary>
        /// Both the PLAY and PAUSE labels lead here, and it depends on TimelineSystem.Play for
        /// whichever of the two happens.
        /// </summary>
        private void TogglePlayback()
        {
            _timeline!.Play();
        }

        private void StopPlayback()
        {
            _timeline!.Stop();
        }

        private void ClearClip()
        {
            _timeline!.Clear();
            Notify("Clip cleared.", NotificationType.Information);
        }

        private void SaveClip()
        {
            try
            {
                // A failure to create the folder is swallowed here, and Save then reports its own
                // failure through LastError.
                string? folder = Path.GetDirectoryName(_clipPath);

                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch
            {
            }

            if (_timeline!.Save(_clipPath))
            {
                LoggerInstance.Msg("Saved clip to " + _clipPath);
                Notify("Clip saved (" + _timeline.Duration.ToString("0.0") + "s).", NotificationType.Success);
            }
            else
            {
                LoggerInstance.Warning("Save failed: " + _timeline.LastError);
                Notify("Save failed. Check the MelonLoader log.", NotificationType.Error);
            }
        }

        private void LoadClip()
        {
            // Checks for the file first so a missing clip gets its own message instead of a
            // generic load failure.
            if (!File.Exists(_clipPath))
            {
                Notify("No saved clip yet.", NotificationType.Warning);
                return;
            }

            if (_timeline!.Load(_clipPath))
            {
                LoggerInstance.Msg("Loaded clip from " + _clipPath);
                Notify("Clip loaded (" + _timeline.Duration.ToString("0.0") + "s).", NotificationType.Success);
            }
            else
            {
                LoggerInstance.Warning("Load failed: " + _timeline.LastError);
                Notify("Load failed. Check the MelonLoader log.", NotificationType.Error);
            }
        }

        /// <summary>
        /// A new UI rig means the old page may be gone, so the built flag is reset and the page is
        /// rebuilt at once, with OnUpdate retrying if that fails.
        /// </summary>
        private void OnUiRigCreated()
        {
            _menuBuilt = false;
            TryBuildMenu();
        }

        private void OnLevelUnloaded()
        {
            try
            {
                _timeline?.Clear();
            }
            catch
            {
            }
        }

        private void TryBuildMenu()
        {
            if (_menuBuilt) return;

            try
            {
                // The menu object is created once and reused. Only Build is repeated, and it is
                // driven by its boolean result.
                if (_boneMenu == null)
                {
                    _boneMenu = new TimelineBoneMenu(
                        _timeline!,
                        ToggleRecording,
                        TogglePlayback,
                        StopPlayback,
                        SaveClip,
                        LoadClip,
                        ClearClip,
                        SetHudVisible,
                        () => _hudVisible,
                        LogMenuError);
                }

                if (_boneMenu.Build())
                {
                    _menuBuilt = true;
                    LoggerInstance.Msg("BoneMenu page created.");
                }
            }
            catch (Exception ex)
            {
                LogMenuError(ex);
            }
        }

        private void SetHudVisible(bool value)
        {
            _hudVisible = value;
        }

        /// <summary>
        /// Builds and refreshes of the menu are reported through this logger, under the shared
        /// five-second throttle.
        /// </summary>
        private void LogMenuError(Exception? e)
        {
            if (Time.unscaledTime < _nextErrorLogTime) return;

            _nextErrorLogTime = Time.unscaledTime + 5f;
            LoggerInstance.Warning("BoneMenu page error: " + e);
        }

        /// <summary>
        /// Returns null whenever the rig is missing or cannot be read, which callers treat as no
        /// level loaded.
        /// </summary>
        private static Transform? GetPlayerRoot()
        {
            try
            {
                Il2CppSLZ.Marrow.RigManager? rig = Player.RigManager;

                if (rig != null)
                {
                    return rig.transform;
                }
            }
            catch
            {
                // Falls through to null below; recording refuses cleanly.
            }

            return null;
        }

        private void Notify(string message, NotificationType type)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = "World Timeline",
                    Message = message,
                    Type = type,
                    ShowTitleOnPopup = true,
                    PopupLength = 2.5f
                });
            }
            catch
            {
                // Notifications are cosmetic; the Melon log still has the detail.
            }
        }

        // Throttled: this runs per-frame, so a broken step must not spam the Melon log.
        private void LogUpdateError(Exception e)
        {
            // After a warning is logged, any further update, UI or menu error within five seconds
            // is dropped.
            if (Time.unscaledTime < _nextErrorLogTime) return;

            _nextErrorLogTime = Time.unscaledTime + 5f;
            LoggerInstance.Warning("Update error: " + e);
        }

        /// <summary>
        /// Receives exceptions that TimelineUI.Draw catches, with the same shared throttle.
        /// </summary>
        private void LogUiError(Exception e)
        {
            if (Time.unscaledTime < _nextErrorLogTime) return;

            _nextErrorLogTime = Time.unscaledTime + 5f;
            LoggerInstance.Warning("Timeline UI error: " + e);
        }
    }
}
