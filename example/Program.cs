/*
 * Does the game's part for the mod: builds a small level, loads the mod through the host loop,
 * creates the wrist menu and its UI rig, then reads commands from standard input, one a line.
 */
namespace Example
{
    using System;
    using System.Globalization;
    using System.Linq;
    using BoneLib;
    using BoneLib.BoneMenu;
    using HostStubs;
    using Il2CppSLZ.Marrow;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Plays the game's part for the mod: builds a level, starts the mod through GameHost, then
    /// turns each line of standard input into one host action and prints what it reads back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed for any command word the switch does not know.
        /// </summary>
        private const string Usage = "commands: key KEY | wait SECONDS | click X Y | menu NAME | menu+ NAME | menu- NAME | hold PATH | drop | level | bodies | hud | page | quit";

        public static void Main()
        {
            // The level is built before the host creates and initializes the mod, so the player
            // rig and props already exist when OnInitializeMelon runs.
            BuildLevel();
            var host = new GameHost(typeof(WorldTimeline.WorldTimelineMod).Assembly);
            // Root is set before the UI rig hook is raised, so any handler of OnUIRigCreated finds
            // a root page to add to.
            Page.Root = new Page("Root", Color.white);
            Hooking.RaiseUIRigCreated();

            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                Console.WriteLine("> " + line);
                // Splits at the first space only, so "click 10 20" gives the command "click" and
                // the argument "10 20".
                string[] words = line.Split(' ', 2);
                string arg = words.Length > 1 ? words[1].Trim() : string.Empty;
                try
                {
                    switch (words[0])
                    {
                        case "key":
                            // An unknown key name makes Enum.Parse throw ArgumentException, which
                            // the catch below reports. The key counts as pressed only during the
                            // one frame that follows, because Frame clears keys at its end.
                            Input.Press(Enum.Parse<KeyCode>(arg));
                            host.Frame();
                            break;
                        case "wait":
                            // Run rounds seconds times 60 to a frame count, so "wait 0.5" runs 30
                            // frames and "wait 0.001" runs none.
                            host.Run(float.Parse(arg, CultureInfo.InvariantCulture));
                            break;
                        case "click":
                            // With fewer than two numbers, the index below throws
                            // IndexOutOfRangeException; any numbers past the second are ignored.
                            float[] xy = arg.Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                            host.Click(xy[0], xy[1]);
                            break;
                        case "menu":
                            FindElement(arg).Press();
                            break;
                        case "menu+":
                        case "menu-":
                            Step(FindElement(arg), words[0] == "menu+");
                            break;
                        case "hold":
                            // First throws InvalidOperationException when no active body has that
                            // path. Two bodies share Kitchen/Cup, and the first one created is the
                            // one taken.
                            Player.RightHand.HeldObject = UnityEngine.Object.FindObjectsOfType<Rigidbody>().First(rb => PathOf(rb.transform) == arg).gameObject;
                            break;
                        case "drop":
                            Player.RightHand.HeldObject = null;
                            break;
                        case "level":
                            // The unload hook fires while the old objects still exist. LoadScene
                            // then destroys every game object, including the rig, so BuildLevel
                            // must make a new rig and new props.
                            Hooking.RaiseLevelUnloaded();
                            SceneManager.LoadScene("Level 2");
                            BuildLevel();
                            break;
                        case "bodies":
                            // Layer 8 is the player rig's layer, so the rig's own body is left out
                            // of the list.
                            foreach (Rigidbody rb in UnityEngine.Object.FindObjectsOfType<Rigidbody>().Where(rb => rb.gameObject.layer != 8))
                            {
                                Console.WriteLine("  " + PathOf(rb.transform) + " " + rb.position + (rb.isKinematic ? " kinematic" : string.Empty));
                            }

                            break;
                        case "hud":
                            Console.WriteLine("  " + string.Join(" | ", GUI.Drawn));
                            break;
                        case "page":
                            foreach (Element element in OpenPage().Elements)
                            {
                                Console.WriteLine("  " + element.ElementName + ValueOf(element));
                            }

                            break;
                        case "quit":
                            host.Quit();
                            return;
                        default:
                            Console.WriteLine(Usage);
                            break;
                    }
                }
                catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException or IndexOutOfRangeException)
                {
                    // Only these exception types are reported and skipped; any other exception
                    // ends the loop and the program.
                    Console.WriteLine("  cannot do that: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// A player rig on layer 8 with a body of its own, and props under named parents: two
        /// share the path Kitchen/Cup, and three move.
        /// </summary>
        private static void BuildLevel()
        {
            // Layer 8 marks this as the rig, which the "bodies" command filters out.
            var rig = new GameObject("PlayerRig") { layer = 8 };
            Player.RigManager = rig.AddComponent<RigManager>();
            // This body is not kinematic, so each frame moves the rig 1/60 along z.
            rig.AddComponent<Rigidbody>().velocity = new Vector3(0f, 0f, 1f);
            Transform kitchen = new GameObject("Kitchen").transform;
            Transform yard = new GameObject("Yard").transform;
            Prop("Crate", kitchen, new Vector3(1f, 0f, 2f), new Vector3(1f, 0f, 0f));
            Prop("Cup", kitchen, new Vector3(0f, 1f, 2f), new Vector3(0f, 0.5f, 0f));
            Prop("Cup", kitchen, new Vector3(0.5f, 1f, 2f), Vector3.zero);
            Prop("Ball", yard, new Vector3(-3f, 0f, 5f), new Vector3(0f, 0f, -2f));
            Prop("Barrel", yard, new Vector3(4f, 0f, 6f), Vector3.zero);
        }

        private static void Prop(string name, Transform parent, Vector3 position, Vector3 velocity)
        {
            var go = new GameObject(name);
            // The parent gives the prop a path such as "Kitchen/Crate", which "hold" and "bodies"
            // use.
            go.transform.parent = parent;
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.position = position;
            rb.velocity = velocity;
        }

        /// <summary>
        /// Joins the names from the root down to t; a Cup under Kitchen gives "Kitchen/Cup".
        /// </summary>
        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>Opens the World Timeline page in the wrist menu.</summary>
        private static Page OpenPage()
        {
            // Throws when the mod has not built its page yet; the command loop reports that.
            if (Page.Root == null || !Page.Root.TryGetChildPage("World Timeline", out Page? page))
            {
                throw new InvalidOperationException("the World Timeline page is not built");
            }

            // The page is opened as a side effect, even when a command only lists or finds its
            // elements.
            Menu.OpenPage(page);
            return page;
        }

        private static Element FindElement(string name)
        {
            // When several elements share a name, the first in page order is used.
            return OpenPage().Elements.FirstOrDefault(e => e.ElementName == name)
                ?? throw new ArgumentException("no element named " + name);
        }

        private static void Step(Element element, bool up)
        {
            // Each Step clamps the new value to the element's range and then calls its callback,
            // even when clamping leaves the value unchanged.
            if (element is FloatElement f) f.Step(up);
            else if (element is IntElement i) i.Step(up);
            else throw new ArgumentException(element.ElementName + " has no value to step");
        }

        /// <summary>
        /// A float of 1.5 with a maximum of 10 gives " = 1.50 (max 10.00)"; function elements add
        /// nothing.
        /// </summary>
        private static string ValueOf(Element element) => element switch
        {
            FloatElement f => " = " + f.Value.ToString("0.00", CultureInfo.InvariantCulture) + " (max " + f.MaxValue.ToString("0.00", CultureInfo.InvariantCulture) + ")",
            IntElement i => " = " + i.Value,
            BoolElement b => " = " + b.Value,
            _ => string.Empty,
        };
    }
}
