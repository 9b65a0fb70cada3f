// Stand-in for UnityEngine.SceneManagement: scenes are not engine data here, a scene is a name the
// host registers (SceneManager.Register) with the action that builds its objects. Loading one
// (at the start of the next frame) destroys every object not kept by DontDestroyOnLoad and runs
// the build action.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial struct Scene
    {
        internal string m_Name;
        internal int m_BuildIndex;
        public string name => m_Name;
        public int buildIndex => m_BuildIndex;
    }

    public static partial class SceneManager
    {
        static readonly List<(string name, Action build)> s_Scenes = new();
        static readonly List<(int index, LoadSceneMode mode, AsyncOperation op)> s_Pending = new();
        internal static Scene s_Active;

        /// <summary>Stand-in: declares a scene name and the action that builds what it holds.</summary>
        public static void Register(string name, Action build)
        {
            int i = s_Scenes.FindIndex(s => s.name == name);
            if (i >= 0) s_Scenes[i] = (name, build);
            else s_Scenes.Add((name, build));
        }

        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Request(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Request(sceneName, mode);

        static AsyncOperation Request(string sceneName, LoadSceneMode mode)
        {
            int index = s_Scenes.FindIndex(s => s.name == sceneName);
            if (index < 0)
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
                return null;
            }
            var op = new AsyncOperation { m_Progress = 0.9f };
            s_Pending.Add((index, mode, op));
            return op;
        }

        /// <summary>Loads the requested scenes whose activation is allowed (called at frame start).</summary>
        internal static void LoadPending()
        {
            while (s_Pending.Count > 0 && s_Pending[0].op.allowSceneActivation)
            {
                var (index, mode, op) = s_Pending[0];
                s_Pending.RemoveAt(0);
                if (mode == LoadSceneMode.Single)
                {
                    foreach (GameObject go in new List<GameObject>(GameObject.s_All))
                        if (!go.m_Destroyed && go.m_Transform.m_Parent == null && !go.m_DontDestroyOnLoad) go.DestroyNow();
                }
                var scene = new Scene { m_Name = s_Scenes[index].name, m_BuildIndex = index };
                if (mode == LoadSceneMode.Single) s_Active = scene;
                try { s_Scenes[index].build?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
                op.Complete();
            }
        }

        internal static void Reset()
        {
            s_Pending.Clear();
            s_Active = default;
        }
    }
}
