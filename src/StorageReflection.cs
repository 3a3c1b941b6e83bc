using System;
using System.Reflection;
using UnityEngine;

namespace StoragePP
{
    /// <summary>
    /// Reflection lookups for game members that may be missing or renamed. Each returns null when
    /// the member is not there and logs a warning naming the feature that is now off, so a game
    /// update disables one feature instead of the whole mod.
    /// </summary>
    public static class StorageReflection
    {
        /// <summary>
        /// Searches every loaded assembly, because types such as Mafi.Base's are not referenced at
        /// compile time.
        /// </summary>
        public static Type GetTypeOrWarn(string fullName, string feature)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch (Exception) { }
            }
            Warn("type " + fullName, feature);
            return null;
        }

        /// <summary>
        /// Without parameter types the name alone must match; an overloaded name then counts as
        /// missing.
        /// </summary>
        public static MethodInfo GetMethodOrWarn(Type type, string name, BindingFlags flags, string feature,
                                                 Type[] parameterTypes = null)
        {
            MethodInfo method = null;
            try
            {
                method = parameterTypes == null
                    ? type?.GetMethod(name, flags)
                    : type?.GetMethod(name, flags, null, parameterTypes, null);
            }
            catch (Exception) { }
            if (method == null) Warn("method " + type?.FullName + "." + name, feature);
            return method;
        }

        public static FieldInfo GetFieldOrWarn(Type type, string name, BindingFlags flags, string feature)
        {
            FieldInfo field = null;
            try { field = type?.GetField(name, flags); }
            catch (Exception) { }
            if (field == null) Warn("field " + type?.FullName + "." + name, feature);
            return field;
        }

        public static PropertyInfo GetPropertyOrWarn(Type type, string name, BindingFlags flags, string feature)
        {
            PropertyInfo property = null;
            try { property = type?.GetProperty(name, flags); }
            catch (Exception) { }
            if (property == null) Warn("property " + type?.FullName + "." + name, feature);
            return property;
        }

        private static void Warn(string what, string feature)
        {
            Debug.LogWarning("[ST++] " + what + " not found, " + feature + " disabled.");
        }
    }
}
