// Stands in for Unity's player loop and input (UnityEngine.CoreModule and InputLegacyModule): Frame.Step runs one
// game frame, as the engine would, for the host's part.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Frame
    {
        // Advances Time, marks the keys that went down, then calls Update and OnGUI on every live behaviour.
        public static void Step(float deltaTime, params KeyCode[] keysDown) => Step(deltaTime, EventType.Repaint, keysDown);

        public static void Step(float deltaTime, EventType guiEventType, params KeyCode[] keysDown)
        {
            Time.time += deltaTime;
            Time.deltaTime = deltaTime;
            Input.KeysDown = new HashSet<KeyCode>(keysDown);
            SendToLiveBehaviours("Update");

            Event.current = new Event(guiEventType);
            GUI.Clear();
            SendToLiveBehaviours("OnGUI");
        }

        // A fresh scene: no objects, time at zero, no keys down, the default screen and no local player.
        public static void Reset()
        {
            GameObject.Scene.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Input.KeysDown.Clear();
            GUI.Clear();
            Screen.width = 1920;
            Screen.height = 1080;
            GameManager.LocalPlayerInfo = null;
        }

        private static void SendToLiveBehaviours(string methodName)
        {
            foreach (MonoBehaviour behaviour in GameObject.Scene.ToList().SelectMany(obj => obj.Behaviours.ToList())) {
                if (behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.SendMessage(methodName);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
    }

    public static class Input
    {
        internal static HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public enum KeyCode
    {
        None = 0,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
    }

    public class Event
    {
        internal Event(EventType type)
        {
            this.type = type;
        }

        public static Event current { get; internal set; }
        public EventType type { get; }
        public EventType rawType => type;
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        Repaint = 7,
        Layout = 8,
    }
}
