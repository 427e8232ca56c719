/*
 * Drives TimelineSystem directly with chosen Tick deltas, then checks frames, tracks, playhead,
 * poses and physics flags. Recording samples a 0.05 s grid and lays down frame zero at
 * StartRecording, so N frames span (N-1)*0.05 s. Save and Load bind tracks to bodies by hierarchy
 * path. Parallel runs are switched off because LevelTest loads a scene and resets the static
 * Player state in every constructor.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WorldTimeline.Tests
{
    using System;
    using System.IO;
    using BoneLib;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using Xunit;
    using Mode = WorldTimeline.TimelineSystem.TimelineMode;

    public sealed class TimelineSystemTests : LevelTest, IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own timeline and temp
        /// file. File.Delete in Dispose does not throw when nothing was written.
        /// </summary>
        private readonly TimelineSystem _timeline = new();
        private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wtl");

        public void Dispose() => File.Delete(_path);

        /// <summary>Records one frame per 0.05 s tick, with the body's x at the frame index.</summary>
        private void Record(Rigidbody rb, int frames)
        {
            // Frame zero is taken at StartRecording with the body where it already is, so the loop
            // starts at 1. For example, Record(rb, 21) gives 21 frames, x 0 to 20, over 1.0 s.
            _timeline.StartRecording(null);
            for (int i = 1; i < frames; i++)
            {
                rb.position = new Vector3(i, 0f, 0f);
                _timeline.Tick(0.05f, null);
            }

            _timeline.StopRecording();
        }

        [Fact]
        public void SamplesOnTheTwentyHertzGridOverUnevenFrames()
        {
            // 0.12 s crosses the 0.05 and 0.10 grid points, which with frame zero makes 3 frames.
            // The leftover 0.02 carries over, so +0.04 reaches the 0.15 point and the following
            // +0.01 adds nothing.
            Body("Crate");
            _timeline.StartRecording(null);
            _timeline.Tick(0.12f, null);
            Assert.Equal(3, _timeline.FrameCount);
            _timeline.Tick(0.04f, null);
            _timeline.Tick(0.01f, null);
            Assert.Equal(4, _timeline.FrameCount);
            Assert.Equal(0.15f, _timeline.Duration, 4);
            Assert.Equal(_timeline.Duration, _timeline.Playhead);
        }

        [Fact]
        public void LeavesOutThePlayerHeldAndInactiveBodies()
        {
            // Only Free gets a track. The others sit under the rig passed in, are on layer 8, are
            // held in the left hand, sit under the right hand's object, or are inactive.
            var rig = new GameObject("Rig");
            Body("RigBody", rig.transform);
            Body("PlayerLayer").gameObject.layer = 8;
            Player.LeftHand.HeldObject = Body("LeftHeld").gameObject;
            var gun = new GameObject("Gun");
            Body("Slide", gun.transform);
            Player.RightHand.HeldObject = gun;
            Body("Off").gameObject.SetActive(false);
            Body("Free");

            _timeline.StartRecording(rig.transform);

            Assert.Equal(1, _timeline.TrackCount);
        }

        [Fact]
        public void BodyAppearingMidRecordingJoinsAtTheRescanPaddedToFrameZero()
        {
            Body("First");
            _timeline.StartRecording(null);
            _timeline.Tick(1f, null);
            // Late is picked up at the second tick after it appears, not the first. Its track is
            // back-filled to frame zero with the x it had on joining, 7.
            Rigidbody late = Body("Late", x: 7f);
            _timeline.Tick(1f, null);
            Assert.Equal(1, _timeline.TrackCount);
            _timeline.Tick(1f, null);
            Assert.Equal(2, _timeline.TrackCount);
            late.position = new Vector3(9f, 0f, 0f);
            _timeline.Tick(0.05f, null);
            _timeline.StopRecording();

            _timeline.ScrubTo(0f);
            Assert.Equal(7f, late.position.x);
            _timeline.ScrubTo(_timeline.Duration);
            Assert.Equal(9f, late.position.x);
        }

        [Fact]
        public void DestroyedBodyAndNaNPoseHoldTheLastPose()
        {
            Rigidbody gone = Body("Gone", x: 5f);
            Rigidbody broken = Body("Broken", x: 6f);
            _timeline.StartRecording(null);
            _timeline.Tick(0.05f, null);
            UnityEngine.Object.Destroy(gone.gameObject);
            broken.position = new Vector3(float.NaN, 0f, 0f);
            _timeline.Tick(0.1f, null);
            _timeline.StopRecording();
            Assert.True(_timeline.Save(_path));

            // Broken is reset and Gone is recreated at the same path with x 0, so the asserted 6
            // and 5 can only come from the loaded clip's held poses.
            broken.position = Vector3.zero;
            Rigidbody again = Body("Gone");
            Assert.True(_timeline.Load(_path));
            _timeline.ScrubTo(_timeline.Duration);

            Assert.Equal(6f, broken.position.x);
            Assert.Equal(5f, again.position.x);
        }

        [Fact]
        public void RecordingStopsByItselfAtTheFrameCap()
        {
            // A 61 s tick would reach 1221 samples. Recording stops at 1201 frames, which is 60 s
            // plus frame zero, and goes Idle.
            Body("Crate");
            _timeline.StartRecording(null);
            _timeline.Tick(61f, null);

            Assert.Equal(Mode.Idle, _timeline.Mode);
            Assert.Equal(1201, _timeline.FrameCount);
            Assert.Equal(60f, _timeline.Duration, 3);
        }

        [Fact]
        public void PlaybackInterpolatesBetweenFrames()
        {
            // A playhead of 1.23 s lies 0.6 of the way from frame 24 (1.20 s) to frame 25 (1.25
            // s), so x is 24.6.
            Rigidbody rb = Body("Crate");
            Record(rb, 30);
            _timeline.Play();
            _timeline.Tick(1.23f, null);

            Assert.Equal(24.6f, rb.position.x, 3);
        }

        [Fact]
        public void PhysicsIsCapturedAndRestoredExactlyOnStopAndAtTheEnd()
        {
            Rigidbody free = Body("Free");
            free.interpolation = RigidbodyInterpolation.Interpolate;
            Rigidbody fixedBody = Body("Fixed");
            fixedBody.isKinematic = true;
            fixedBody.useGravity = false;
            fixedBody.interpolation = RigidbodyInterpolation.Extrapolate;
            Record(free, 10);

            _timeline.Play();
            Assert.True(free.isKinematic);
            Assert.False(free.useGravity);
            Assert.Equal(RigidbodyInterpolation.None, free.interpolation);
            // The repeated Play calls must keep the first capture of each body's settings and not
            // overwrite it with the playback ones.
            _timeline.Play();
            _timeline.Play();
            _timeline.Stop();
            AssertRestored();

            // The 10-frame clip lasts 0.45 s. Running past its end goes Idle and restores physics
            // the same way Stop does.
            _timeline.Play();
            _timeline.Tick(1f, null);
            Assert.Equal(Mode.Idle, _timeline.Mode);
            AssertRestored();

            void AssertRestored()
            {
                Assert.False(free.isKinematic);
                Assert.True(free.useGravity);
                Assert.Equal(RigidbodyInterpolation.Interpolate, free.interpolation);
                Assert.True(fixedBody.isKinematic);
                Assert.False(fixedBody.useGravity);
                Assert.Equal(RigidbodyInterpolation.Extrapolate, fixedBody.interpolation);
            }
        }

        [Fact]
        public void LoopWrapsWhereAClipOtherwiseEnds()
        {
            // 21 frames last 1.0 s. With Loop on, 1.25 s wraps to 0.25. With Loop off, 0.25 + 1
            // overshoots, so the playhead clamps to 1 and the mode goes Idle.
            Record(Body("Crate"), 21);
            _timeline.Loop = true;
            _timeline.Play();
            _timeline.Tick(1.25f, null);
            Assert.Equal(Mode.Playing, _timeline.Mode);
            Assert.Equal(0.25f, _timeline.Playhead, 3);

            _timeline.Loop = false;
            _timeline.Tick(1f, null);
            Assert.Equal(Mode.Idle, _timeline.Mode);
            Assert.Equal(1f, _timeline.Playhead, 3);
        }

        [Fact]
        public void SpeedScalesThePlayheadWithAFloor()
        {
            Record(Body("Crate"), 21);
            _timeline.Speed = 2f;
            _timeline.Play();
            _timeline.Tick(0.1f, null);
            Assert.Equal(0.2f, _timeline.Playhead, 4);

            // At speed 0, a 1 s tick still advances the playhead 0.01 s, so the effective speed is
            // floored at 0.01.
            _timeline.Speed = 0f;
            _timeline.Tick(1f, null);
            Assert.Equal(0.21f, _timeline.Playhead, 4);
        }

        [Fact]
        public void ScrubToClampsAndIsIgnoredWithoutAClipOrWhileRecording()
        {
            _timeline.ScrubTo(1f);
            Assert.Equal(Mode.Empty, _timeline.Mode);

            Rigidbody rb = Body("Crate");
            Record(rb, 21);
            _timeline.StartRecording(null);
            _timeline.ScrubTo(0f);
            Assert.Equal(Mode.Recording, _timeline.Mode);
            _timeline.Tick(1f, null);
            _timeline.StopRecording();

            // Scrubbing clamps to 0..Duration, enters Paused and makes the bodies kinematic for
            // playback.
            _timeline.ScrubTo(-1f);
            Assert.Equal(Mode.Paused, _timeline.Mode);
            Assert.Equal(0f, _timeline.Playhead);
            Assert.True(rb.isKinematic);
            _timeline.ScrubTo(99f);
            Assert.Equal(_timeline.Duration, _timeline.Playhead);
        }

        [Fact]
        public void SaveAndLoadBindTracksByHierarchyPath()
        {
            // The two Cups share the path Shelf/Cup and are told apart by order. The first
            // recorded Cup ends at x 4 and the second stays at 100, and the first-created copy in
            // the new scene gets 4.
            var shelf = new GameObject("Shelf");
            Rigidbody first = Body("Cup", shelf.transform);
            Rigidbody second = Body("Cup", shelf.transform, 100f);
            Body("Lonely");
            Record(first, 5);
            Assert.True(_timeline.Save(_path));

            SceneManager.LoadScene("Again");
            shelf = new GameObject("Shelf");
            Rigidbody firstCopy = Body("Cup", shelf.transform, 50f);
            Rigidbody secondCopy = Body("Cup", shelf.transform, 50f);
            Rigidbody stranger = Body("Stranger", x: 50f);
            var loaded = new TimelineSystem();
            Assert.True(loaded.Load(_path));
            loaded.ScrubTo(loaded.Duration);

            // Lonely is missing from the new scene, yet its track still counts among the 3.
            // Stranger has no track and keeps its x of 50.
            Assert.Equal(3, loaded.TrackCount);
            Assert.Equal(Mode.Paused, loaded.Mode);
            Assert.Equal(4f, firstCopy.position.x);
            Assert.Equal(100f, secondCopy.position.x);
            Assert.Equal(50f, stranger.position.x);
        }

        [Theory]
        [InlineData(0x1234, 1, 20f, 2, 1, "Not a World Timeline clip.")]
        [InlineData(0x574C544D, 2, 20f, 2, 1, "Unsupported clip version: 2")]
        [InlineData(0x574C544D, 1, 30f, 2, 1, "Unsupported sample rate: 30")]
        [InlineData(0x574C544D, 1, 20f, 200001, 1, "Bad frame count: 200001")]
        [InlineData(0x574C544D, 1, 20f, 2, -1, "Bad track count: -1")]
        [InlineData(0x574C544D, 1, 20f, 1000, 10000, "Clip is too large.")]
        [InlineData(0x574C544D, 1, 20f, 2, 1, "Unable to read beyond the end of the stream.")]
        public void LoadRefusesABadFileAndKeepsTheCurrentClip(int magic, int version, float rate, int frames, int tracks, string error)
        {
            // Each row writes only a header and trips one check in turn. The last row is a valid
            // header with no body after it, so reading runs out of data.
            Record(Body("Crate"), 5);
            using (var writer = new BinaryWriter(File.Create(_path)))
            {
                writer.Write(magic);
                writer.Write(version);
                writer.Write(rate);
                writer.Write(frames);
                writer.Write(tracks);
            }

            // A failed Load sets LastError and keeps the 5-frame clip from Record, still in Idle.
            Assert.False(_timeline.Load(_path));
            Assert.Equal(error, _timeline.LastError);
            Assert.Equal(5, _timeline.FrameCount);
            Assert.Equal(Mode.Idle, _timeline.Mode);
        }

        [Fact]
        public void SaveWithoutAClipFails()
        {
            Assert.False(_timeline.Save(_path));
            Assert.Equal("There is no clip to save.", _timeline.LastError);
            Assert.False(File.Exists(_path));
        }
    }
}
