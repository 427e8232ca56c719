namespace WorldTimeline.Tests
{
    using BoneLib;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Starts each test in a fresh scene with no player rig and empty hands, and makes its bodies.
    /// </summary>
    public abstract class LevelTest
    {
        protected LevelTest()
        {
            SceneManager.LoadScene("Test");
            Player.RigManager = null;
            Player.LeftHand.HeldObject = null;
            Player.RightHand.HeldObject = null;
        }

        protected static Rigidbody Body(string name, Transform? parent = null, float x = 0f)
        {
            var go = new GameObject(name);
            go.transform.parent = parent;
            Rigidbody rb = go.AddComponent<Rigidbody>();
            rb.position = new Vector3(x, 0f, 0f);
            return rb;
        }
    }
}
