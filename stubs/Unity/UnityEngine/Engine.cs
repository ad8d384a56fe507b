// Stands in for Unity's engine API: Application, Screen, Debug, GUIUtility, Camera, Canvas, CanvasGroup, Animator; the SceneManagement namespace.
using System;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Host-facing setter: whether the game window has focus (default true).</summary>
        public static bool isFocused { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, whereas Unity reports the real screen or window size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A plain string in this stub, whereas Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Camera : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public Canvas rootCanvas
        {
            get { var top = this; for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() is { } c) top = c; return top; }
        }
        /// <summary>
        /// Does nothing here, whereas Unity brings layout and canvas geometry up to date.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public struct AnimatorStateInfo
    {
        internal string _name;
        public bool IsName(string name) => name == _name;
    }

    public class Animator : Behaviour
    {
        AnimatorStateInfo _state;
        bool _inTransition;

        /// <summary>Host-facing: sets the current state of every layer.</summary>
        public void SetCurrentState(string stateName, bool inTransition = false)
        {
            _state = new AnimatorStateInfo { _name = stateName };
            _inTransition = inTransition;
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _state;
        public bool IsInTransition(int layerIndex) => _inTransition;
    }
}

namespace UnityEngine.SceneManagement
{
    // Only the namespace is used (the mods import it).
    public struct Scene { }
}
