// Stand-in for UnityEngine.Resources and ScriptableObject: Resources.Load<T>(path) reads
// Resources/<path>.json from the folder of the running program (AppContext.BaseDirectory) into a
// new ScriptableObject (CreateInstance then JsonUtility.FromJsonOverwrite) or [Serializable] object;
// null when there is no such file (or for other engine objects: materials, fonts... are not kept).
// A loaded asset is kept, so the same path gives the same object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            foreach (string message in new[] { "Awake", "OnEnable" })
            {
                MethodInfo m = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try { m?.Invoke(so, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, so); }
            }
            return so;
        }
    }

    public static partial class Resources
    {
        static readonly Dictionary<(string, Type), object> s_Loaded = new();

        /// <summary>The Resources folder beside the running program.</summary>
        public static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) => (T)Load(path, typeof(T));
        public static object Load(string path, Type type)
        {
            if (s_Loaded.TryGetValue((path, type), out var cached) && (cached is not Object o || o)) return cached;
            string file = Path.Combine(Folder, path + ".json");
            if (!File.Exists(file)) return null;
            string json = File.ReadAllText(file);
            object asset;
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(json, so);
                so.name = Path.GetFileName(path);
                asset = so;
            }
            else if (typeof(Object).IsAssignableFrom(type)) return null;
            else asset = JsonUtility.FromJson(json, type);
            return s_Loaded[(path, type)] = asset;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
