namespace WorldTimeline.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using BoneLib;
    using BoneLib.BoneMenu;
    using HostStubs;
    using Il2CppSLZ.Marrow;
    using MelonLoader.Utils;
    using UnityEngine;
    using Xunit;

    /// <summary>
    /// Loads the mod through the host loop into a level with a player rig (on layer 8, with a body)
    /// and one crate at Props/Crate moving +x at 1 m/s, with the wrist menu built, and captures
    /// what it prints.
    /// </summary>
    public abstract class ModTest : LevelTest, IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new();

        protected ModTest()
        {
            Console.SetOut(_output);
            // Game time runs on between tests, so the panel's clear window of an earlier one is over.
            Time.unscaledTime += 10f;
            MelonEnvironment.UserDataDirectory = UserData;
            Crate = BuildLevel(0f);
            Page.Root = new Page("Root", Color.white);
            Menu.OpenPage(null);
            Host = new GameHost(typeof(WorldTimelineMod).Assembly);
            Hooking.RaiseUIRigCreated();
        }

        protected string UserData { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        protected string ClipPath => Path.Combine(UserData, "WorldTimeline", "clip.wtl");

        protected GameHost Host { get; }

        protected Rigidbody Crate { get; }

        protected string Output => _output.ToString();

        protected string Hud => string.Join(" | ", GUI.Drawn);

        /// <summary>Opens the World Timeline page in the wrist menu.</summary>
        protected Page TimelinePage
        {
            get
            {
                Assert.True(Page.Root!.TryGetChildPage("World Timeline", out Page? page));
                Menu.OpenPage(page);
                return page!;
            }
        }

        protected static Rigidbody BuildLevel(float crateX)
        {
            var rig = new GameObject("Rig") { layer = 8 };
            Player.RigManager = rig.AddComponent<RigManager>();
            rig.AddComponent<Rigidbody>();
            Rigidbody crate = Body("Crate", new GameObject("Props").transform, crateX);
            crate.velocity = new Vector3(1f, 0f, 0f);
            return crate;
        }

        protected void Key(KeyCode key)
        {
            Input.Press(key);
            Host.Frame();
        }

        /// <summary>F8, that many seconds of frames, F8.</summary>
        protected void Record(float seconds)
        {
            Key(KeyCode.F8);
            Host.Run(seconds);
            Key(KeyCode.F8);
        }

        /// <summary>Clicks one of the panel's seven buttons on a 1920x1080 screen, counted from 0.</summary>
        protected void ClickButton(int index) => Host.Click(490f + index * 156.3f, 1029f);

        protected Element Element(string name) => TimelinePage.Elements.First(e => e.ElementName == name);

        public void Dispose()
        {
            Host.Quit();
            Console.SetOut(_console);
            if (Directory.Exists(UserData)) Directory.Delete(UserData, true);
        }
    }
}
