// Stand-in for the asset references a Unity asset keeps (a theme's materials, its caustics
// texture): in the data under Resources/ such a field holds the asset's name, and since the art
// is not here, that name gives a blank placeholder of the field's type, the same one each time.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Placeholders = new();

        /// <summary>The blank asset standing for <paramref name="name"/> (a material or a
        /// texture); null for any other type.</summary>
        internal static Object Placeholder(string name, Type type)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (s_Placeholders.TryGetValue((name, type), out Object known) && known) return known;
            Object blank = type.IsAssignableFrom(typeof(Material)) ? new Material(Shader.Find("Universal Render Pipeline/Lit"))
                : type.IsAssignableFrom(typeof(Texture2D)) ? new Texture2D(4, 4)
                : null;
            if (blank == null) return null;
            blank.name = name;
            return s_Placeholders[(name, type)] = blank;
        }
    }
}
