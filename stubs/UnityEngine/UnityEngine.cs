// Stands in for Unity's engine assembly (UnityEngine), which is not rebuilt: only the members that
// the scripts, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        /// <summary>
        /// Calls the component's method of that name, public or private, as the engine delivers
        /// Start, Update and OnApplicationQuit; what the method throws is logged and the caller
        /// goes on.
        /// </summary>
        public void SendMessage(string methodName)
        {
            try
            {
                GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.Log(e.InnerException);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public enum KeyCode
    {
        Q, E, Space, W, A, S, D, H, K, Z, UpArrow, DownArrow, LeftArrow, RightArrow,
        // Not checked by the scripts.
        R
    }

    /// <summary>
    /// Keyboard state, which the host sets at the start of each frame.
    /// </summary>
    public static class Input
    {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> heldBefore = new HashSet<KeyCode>();

        public static void BeginFrame(params KeyCode[] keys)
        {
            heldBefore = held;
            held = new HashSet<KeyCode>(keys);
        }

        public static bool anyKeyDown => !held.IsSubsetOf(heldBefore);

        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !heldBefore.Contains(key);

        public static bool GetKeyUp(KeyCode key) => heldBefore.Contains(key) && !held.Contains(key);
    }
}
