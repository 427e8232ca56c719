/*
 * Stand-in for the MelonLoader mod loader, not the real one: the mod base class, its logger and
 * the user-data folder, and the registration attribute. Log lines are written to standard output.
 */
namespace MelonLoader
{
    using System;

    /// <summary>Names the mod class of an assembly; the loader finds and creates the mod through it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string? downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }

        public string Name { get; }
    }

    /// <summary>Base class of a mod; the loader calls these at start, each frame and at quit.</summary>
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; } = new MelonLogger.Instance("Mod");

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnLateUpdate()
        {
        }

        public virtual void OnGUI()
        {
        }
    }

    public static class MelonLogger
    {
        /// <summary>A mod's logger: each line carries the mod's name.</summary>
        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string text) => Console.WriteLine("[" + _name + "] " + text);

            public void Warning(string text) => Console.WriteLine("[" + _name + "] [Warning] " + text);
        }
    }
}

namespace MelonLoader.Utils
{
    using System.IO;

    public static class MelonEnvironment
    {
        /// <summary>The loader's user-data folder; UserData under the current folder unless the host sets it.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
