/*
 * Stand-in for the game's own rig types (Il2CppSLZ.Marrow), not the real ones: the player rig and
 * a hand that the host fills with what it holds.
 */
namespace Il2CppSLZ.Marrow
{
    using UnityEngine;

    /// <summary>The player's rig; its transform is the player root.</summary>
    public class RigManager : Component
    {
    }

    public class Hand
    {
        /// <summary>Host side: the object this hand holds, or null.</summary>
        public GameObject? HeldObject { get; set; }
    }
}
