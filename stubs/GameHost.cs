/*
 * Stand-in for the game and its mod loader, not the real ones: finds the mod class through its
 * assembly's MelonInfo, creates and starts it, and runs its frames and GUI passes as the engine
 * does. The example and the tests both drive the mod through this one loop.
 */
namespace HostStubs
{
    using System;
    using System.Reflection;
    using MelonLoader;
    using UnityEngine;

    public sealed class GameHost
    {
        /// <summary>Loads the mod that the assembly registers and calls its OnInitializeMelon.</summary>
        public GameHost(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo.");
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            Mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mod.OnInitializeMelon();
        }

        public MelonMod Mod { get; }

        /// <summary>
        /// One frame: sets the frame's times, moves each non-kinematic body by its velocity, calls
        /// OnUpdate, OnLateUpdate and a repaint OnGUI pass, then clears the keys pressed.
        /// </summary>
        public void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (Rigidbody rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
            {
                if (!rb.isKinematic)
                {
                    Vector3 p = rb.position, v = rb.velocity;
                    rb.position = new Vector3(p.x + v.x * deltaTime, p.y + v.y * deltaTime, p.z + v.z * deltaTime);
                }
            }

            Mod.OnUpdate();
            Mod.OnLateUpdate();
            Gui(EventType.Repaint, default);
            Input.ClearKeys();
        }

        /// <summary>Runs frames at 60 per second for that many seconds.</summary>
        public void Run(float seconds)
        {
            for (int i = (int)Math.Round(seconds * 60f); i > 0; i--)
            {
                Frame();
            }
        }

        /// <summary>One OnGUI pass with this event; GUI.Drawn then holds the texts it drew.</summary>
        public void Gui(EventType type, Vector2 mouse)
        {
            GUI.Drawn.Clear();
            Event.current = new Event { type = type, mousePosition = mouse };
            Mod.OnGUI();
            Event.current = null;
        }

        /// <summary>A mouse down and then a mouse up at that point, each through OnGUI.</summary>
        public void Click(float x, float y)
        {
            Gui(EventType.MouseDown, new Vector2(x, y));
            Gui(EventType.MouseUp, new Vector2(x, y));
        }

        /// <summary>The game quits: the loader calls OnDeinitializeMelon.</summary>
        public void Quit() => Mod.OnDeinitializeMelon();
    }
}
