// Stands in for Unity's engine API: Application, Screen, Debug, GUIUtility, Camera, Canvas, CanvasGroup, Animator, Sprite.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Host-facing setter: whether the game window has focus (default true).</summary>
        public static bool isFocused { get; set; } = true;
        public static bool isPlaying => true;
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Game_Data");
        public static string persistentDataPath => Path.Combine(Path.GetTempPath(), "unity-persistent");
        public static string version => "0";
        public static void Quit() { }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class Camera : Behaviour
    {
        public static Camera main => FindAnyObjectByType<Camera>();
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        public Canvas rootCanvas
        {
            get { var top = this; for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() is { } c) top = c; return top; }
        }
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal string _name;
        public float normalizedTime { get; internal set; }
        public float length => 1f;
        public int shortNameHash => Animator.StringToHash(_name ?? "");
        public bool IsName(string name) => name == _name;
    }

    public class Animator : Behaviour
    {
        AnimatorStateInfo _state;
        bool _inTransition;

        /// <summary>Host-facing: sets the current state of every layer.</summary>
        public void SetCurrentState(string stateName, float normalizedTime = 0f, bool inTransition = false)
        {
            _state = new AnimatorStateInfo { _name = stateName, normalizedTime = normalizedTime };
            _inTransition = inTransition;
        }
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => SetCurrentState(stateName, normalizedTime);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _state;
        public bool IsInTransition(int layerIndex) => _inTransition;
        public static int StringToHash(string name) => name.GetHashCode();
    }

    public class Sprite : Object { }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        static Scene s_active = new Scene { name = "Main" };
        public static Scene GetActiveScene() => s_active;
    }
}
