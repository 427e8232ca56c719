/*
 * Runs the mod end to end through GameHost frames: hotkeys, the on-screen panel and its track, and
 * the wrist-menu page. Each test then checks crate poses, physics flags, the drawn HUD and the
 * printed log. The crate moves +x at 1 m/s, so its recorded x matches clip time in seconds, and
 * Record(1f) yields a 1.0 s clip of that one body. Level changes must clear the clip, and after
 * Quit the hooks must no longer reach the mod.
 */
namespace WorldTimeline.Tests
{
    using System.IO;
    using BoneLib;
    using BoneLib.BoneMenu;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using Xunit;

    public sealed class WorldTimelineModTests : ModTest
    {
        /// <summary>
        /// This key reference is drawn as the panel's last line and is compared in full against
        /// GUI.Drawn.
        /// </summary>
        private const string Hint = "F7 HUD   F8 record   F9 play/pause   F10 stop   F11 loop   F5 save   F6 load   arrows scrub";

        [Fact]
        public void LoadingLogsItselfAndTheClipPath()
        {
            Assert.Contains("[World Timeline] World Timeline 1.1.0 loaded.", Output);
            Assert.Contains("[World Timeline] Clips are written to " + ClipPath, Output);
        }

        [Fact]
        public void F8RecordsAndStopsAndNeedsARig()
        {
            // Only one body is recorded, because the rig carries a Rigidbody but sits on layer 8
            // and is left out.
            Record(1f);
            Assert.Contains("[Information] World Timeline: Recording. F8 or the wrist menu stops it.", Output);
            Assert.Contains("[Success] World Timeline: Recorded 1.0s from 1 bodies.", Output);

            Player.RigManager = null;
            Key(KeyCode.F8);
            Assert.Contains("[Warning] World Timeline: Load into a level before recording.", Output);
        }

        [Fact]
        public void F9PlaysAndPausesAndF10HandsPhysicsBack()
        {
            Record(1f);
            // After 0.5 s of playback the kinematic crate sits near x 0.5. The second F9 pauses,
            // so a further 0.5 s leaves it where it was.
            Key(KeyCode.F9);
            Host.Run(0.5f);
            Assert.True(Crate.isKinematic);
            Assert.Equal(0.53f, Crate.position.x, 0.03f);

            Key(KeyCode.F9);
            Host.Run(0.5f);
            Assert.Equal(0.53f, Crate.position.x, 0.03f);

            // F10 hands the crate back to physics with its velocity zeroed.
            Key(KeyCode.F10);
            Assert.False(Crate.isKinematic);
            Assert.Equal(0f, Crate.velocity.sqrMagnitude);
        }

        [Fact]
        public void F11LoopsPlaybackInsteadOfEnding()
        {
            // F11 turns looping on, so 1.5 s of play on a 1 s clip wraps to about 0.5 and the
            // crate stays kinematic.
            Record(1f);
            Key(KeyCode.F11);
            Key(KeyCode.F9);
            Host.Run(1.5f);

            Assert.True(Crate.isKinematic);
            Assert.Equal(0.53f, Crate.position.x, 0.05f);
        }

        [Fact]
        public void ArrowsHomeAndEndScrub()
        {
            // End jumps to 1 s, each arrow press steps 0.25 s, and Home returns to 0.
            Record(1f);
            Key(KeyCode.End);
            Assert.Equal(1f, Crate.position.x, 0.02f);
            Key(KeyCode.LeftArrow);
            Assert.Equal(0.75f, Crate.position.x, 0.02f);
            Key(KeyCode.Home);
            Assert.Equal(0f, Crate.position.x, 0.02f);
            Key(KeyCode.RightArrow);
            Assert.Equal(0.25f, Crate.position.x, 0.02f);
        }

        [Fact]
        public void F5SavesAndF6LoadsIntoALevelWithTheSameProps()
        {
            Record(1f);
            Key(KeyCode.F5);
            Assert.Contains("[Success] World Timeline: Clip saved (1.0s).", Output);
            Assert.True(File.Exists(ClipPath));

            // The new scene has a crate at the same Props/Crate path but at x 5. After F6 and End
            // it takes the clip's final x, 1.
            SceneManager.LoadScene("Again");
            Rigidbody copy = BuildLevel(5f);
            Key(KeyCode.F6);
            Assert.Contains("[Success] World Timeline: Clip loaded (1.0s).", Output);
            Key(KeyCode.End);
            Assert.Equal(1f, copy.position.x, 0.02f);
        }

        [Fact]
        public void SaveAndLoadReportTheirFailures()
        {
            // Each save or load failure logs the timeline's LastError as a warning and shows an
            // error notification. A missing file is a separate warning, and the damaged file fails
            // the magic check.
            Key(KeyCode.F5);
            Assert.Contains("[World Timeline] [Warning] Save failed: There is no clip to save.", Output);
            Assert.Contains("[Error] World Timeline: Save failed. Check the MelonLoader log.", Output);

            Key(KeyCode.F6);
            Assert.Contains("[Warning] World Timeline: No saved clip yet.", Output);

            Directory.CreateDirectory(Path.GetDirectoryName(ClipPath)!);
            File.WriteAllText(ClipPath, "damaged!");
            Key(KeyCode.F6);
            Assert.Contains("[World Timeline] [Warning] Load failed: Not a World Timeline clip.", Output);
            Assert.Contains("[Error] World Timeline: Load failed. Check the MelonLoader log.", Output);
        }

        [Fact]
        public void PanelShowsWithF7AndEachButtonReachesItsJob()
        {
            // Buttons 0 to 6 are REC, PLAY, STOP, LOOP, CLEAR, SAVE and LOAD. Their labels follow
            // the state: STOP REC while recording, PAUSE while playing, LOOP ON, and SURE? once
            // CLEAR is armed.
            Key(KeyCode.F7);
            Assert.Equal(
                new[] { "WORLD TIMELINE", "NO CLIP", "F8 record | F9 play | F10 stop | F7 hides this bar", "REC", "PLAY", "STOP", "LOOP OFF", "CLEAR", "SAVE", "LOAD", Hint },
                GUI.Drawn);

            ClickButton(0);
            Assert.Contains("Recording.", Output);
            Host.Run(1f);
            Assert.Contains("STOP REC", Hud);
            ClickButton(0);
            Assert.Contains("Recorded 1.0s from 1 bodies.", Output);

            ClickButton(1);
            Host.Frame();
            Assert.True(Crate.isKinematic);
            Assert.Contains("PLAYING | ", Hud);
            Assert.Contains("PAUSE", Hud);
            ClickButton(1);
            Assert.Contains("PAUSED", Hud);
            ClickButton(2);
            Assert.False(Crate.isKinematic);
            ClickButton(3);
            Assert.Contains("LOOP ON", Hud);

            ClickButton(5);
            Assert.Contains("Clip saved (1.0s).", Output);
            ClickButton(6);
            Assert.Contains("Clip loaded (1.0s).", Output);

            ClickButton(4);
            Assert.Contains("SURE?", Hud);
            ClickButton(4);
            Assert.Contains("Clip cleared.", Output);
            Assert.Contains("NO CLIP", Hud);
        }

        [Fact]
        public void ClearNeedsASecondClickWithinThreeSeconds()
        {
            Record(1f);
            Key(KeyCode.F7);
            // The first click arms CLEAR. After 3.1 s it has reverted, so the next click only
            // re-arms it and nothing is cleared.
            ClickButton(4);
            Host.Run(3.1f);
            Assert.Contains("CLEAR", Hud);
            ClickButton(4);

            Assert.DoesNotContain("Clip cleared.", Output);
            Assert.Contains("SURE?", Hud);
        }

        [Fact]
        public void TrackClickAndDragScrubUntilTheMouseIsReleased()
        {
            Record(1f);
            Key(KeyCode.F7);
            // x 960 is the middle of the 1920-wide screen and maps to 0.5 s. While the button is
            // held, a drag far right and off the track still scrubs, clamped to 1 s.
            Host.Gui(EventType.MouseDown, new Vector2(960f, 983f));
            Assert.Equal(0.5f, Crate.position.x, 0.02f);

            Host.Gui(EventType.MouseDrag, new Vector2(1600f, 200f));
            Assert.Equal(1f, Crate.position.x, 0.02f);

            // Once the button is released, a drag over the track's left side no longer moves the
            // playhead.
            Host.Gui(EventType.MouseUp, new Vector2(1600f, 200f));
            Host.Gui(EventType.MouseDrag, new Vector2(416f, 983f));
            Assert.Equal(1f, Crate.position.x, 0.02f);
        }

        [Fact]
        public void MenuPageIsBuiltOnceAndRefreshedWhileOpen()
        {
            Page page = TimelinePage;
            Element first = page.Elements[0];
            // Raising the hook again must reuse the same page and elements rather than add a
            // second set.
            Hooking.RaiseUIRigCreated();
            Assert.Same(page, TimelinePage);
            Assert.Same(first, page.Elements[0]);
            Assert.Equal(17, page.Elements.Count);

            Page root = Page.Root!;
            // A fresh root holds a stale World Timeline page with one Old element. After a second
            // mod instance handles the hook, that page ends with 17 elements, the count of a fresh
            // build.
            Page.Root = new Page("Root", Color.white);
            Page stale = Page.Root.CreatePage("World Timeline", Color.white, 0, true);
            stale.CreateFunction("Old", Color.white, () => { });
            var second = new HostStubs.GameHost(typeof(WorldTimelineMod).Assembly);
            Hooking.RaiseUIRigCreated();
            second.Quit();
            Assert.Equal(17, stale.Elements.Count);
            Page.Root = root;

            // While the root is open the page is not refreshed, so it stays NO CLIP after
            // recording. Opening it updates the status, the progress bar, the record label and the
            // playhead maximum of 1 s.
            Menu.OpenPage(Page.Root);
            Record(1f);
            Host.Run(0.2f);
            Assert.Equal("NO CLIP", page.Elements[0].ElementName);

            Menu.OpenPage(page);
            Host.Run(0.2f);
            Assert.Equal("CLIP READY  1.0s  |  1 bodies", page.Elements[0].ElementName);
            Assert.Equal("[##################]", page.Elements[1].ElementName);
            Assert.Equal("Start Recording", page.Elements[2].ElementName);
            Assert.Equal(1f, ((FloatElement)page.Elements[5]).MaxValue, 0.01f);
        }

        [Fact]
        public void EachMenuElementReachesItsJob()
        {
            Element("Start Recording").Press();
            Host.Run(1f);
            Element("Stop Recording").Press();
            Assert.Contains("Recorded 1.0s from 1 bodies.", Output);

            Element("Play").Press();
            Host.Run(0.2f);
            Assert.True(Crate.isKinematic);
            Element("Pause").Press();
            Element("Stop and Restore Physics").Press();
            Assert.False(Crate.isKinematic);

            // Each playhead step moves 0.25 s, and Forward 5s and Back 5s clamp to the 1 s clip's
            // ends.
            Element("Rewind to Start").Press();
            Host.Run(0.2f);
            ((FloatElement)Element("Playhead (s)")).Step(true);
            Assert.Equal(0.25f, Crate.position.x, 0.02f);
            ((FloatElement)Element("Playhead (s)")).Step(false);
            Assert.Equal(0f, Crate.position.x, 0.02f);
            Element("Forward 5s").Press();
            Assert.Equal(1f, Crate.position.x, 0.02f);
            Element("Back 5s").Press();
            Assert.Equal(0f, Crate.position.x, 0.02f);
            Element("Jump to End").Press();
            Assert.Equal(1f, Crate.position.x, 0.02f);

            // Loop Clip flips its BoolElement, and Flat HUD shows the panel, which then reads LOOP
            // ON.
            Element("Loop Clip").Press();
            Element("Flat HUD (optional)").Press();
            Host.Run(0.2f);
            Assert.True(((BoolElement)Element("Loop Clip")).Value);
            Assert.Contains("LOOP ON", Hud);

            Element("Save Clip").Press();
            Assert.Contains("Clip saved (1.0s).", Output);
            Element("Load Clip").Press();
            Assert.Contains("Clip loaded (1.0s).", Output);
            Element("Clear Clip").Press();
            Assert.Contains("Clip cleared.", Output);
        }

        [Fact]
        public void MenuSpeedAndScrubStepMapOntoTheTimeline()
        {
            // One step raises speed to 125%, so 0.4 s of play covers about 0.5 s of clip. One step
            // up of Scrub Step takes the playhead step from 0.25 to 0.3 s.
            Record(1f);
            ((IntElement)Element("Playback Speed (%)")).Step(true);
            Element("Play").Press();
            Host.Run(0.4f);
            Assert.Equal(0.52f, Crate.position.x, 0.02f);
            Assert.Equal(125, ((IntElement)Element("Playback Speed (%)")).Value);

            ((FloatElement)Element("Scrub Step (s)")).Step(true);
            Element("Rewind to Start").Press();
            Host.Run(0.2f);
            ((FloatElement)Element("Playhead (s)")).Step(true);
            Assert.Equal(0.3f, Crate.position.x, 0.02f);
        }

        [Fact]
        public void LevelChangeClearsTheClip()
        {
            Key(KeyCode.F7);
            Record(1f);
            // Loading a new scene clears the clip, which shows on the next frame. The level-unload
            // hook clears it the same way.
            SceneManager.LoadScene("Next");
            BuildLevel(0f);
            Host.Frame();
            Assert.Contains("NO CLIP", Hud);

            Record(1f);
            Hooking.RaiseLevelUnloaded();
            Host.Frame();
            Assert.Contains("NO CLIP", Hud);
        }

        [Fact]
        public void AfterDeinitializeTheHooksNoLongerReachTheMod()
        {
            Record(1f);
            Key(KeyCode.F9);
            // Quitting while playing restores physics. After that the hooks no longer reach the
            // mod: the page-created line appears only once, and the level-unload hook leaves the
            // clip in place.
            Host.Quit();
            Assert.False(Crate.isKinematic);

            Hooking.RaiseUIRigCreated();
            Hooking.RaiseLevelUnloaded();
            Key(KeyCode.F7);
            Assert.Equal(2, Output.Split("BoneMenu page created.").Length);
            Assert.Contains("CLIP READY", Hud);
        }
    }
}
