// Stand-in for UnityEngine.SceneManagement, UnityEngine.Events and the two UnityEngine.UI
// components the plug-in names. A scene is only its name: the host (or the game's RunManager)
// changes the active scene and activeSceneChanged fires.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active = new() { name = "Main" };
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;

        /// <summary>Makes the named scene the active one, as a finished scene load does.</summary>
        public static void LoadScene(string sceneName)
        {
            Scene previous = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        // Runtime listeners are not serialized, so a copied object starts with none.
        [NonSerialized] private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            foreach (var listener in listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new();

        /// <summary>What a pointer click on the button does.</summary>
        public void OnPointerClick() => Press();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Press()
        {
            if (isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class RawImage : MonoBehaviour
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }
}
