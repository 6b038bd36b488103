using System;
using System.Reflection;
using UnityEngine.AddressableAssets;

namespace MW2Highrise
{
    /// <summary>
    /// Reaches the game's own assets and members: assets by their address, and non-public fields
    /// and methods by name where the game offers no public way.
    /// </summary>
    internal static class Native
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static T Load<T>(string address) =>
            Addressables.LoadAssetAsync<T>(address).WaitForCompletion();

        internal static void Set(object target, string field, object value)
        {
            // Private fields of a base class are only visible on that class, so the search walks
            // up the hierarchy.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, Members | BindingFlags.DeclaredOnly);
                if (info != null) { info.SetValue(target, value); return; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        internal static void Call(object target, string method)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, Members | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null) { info.Invoke(target, null); return; }
            }
            throw new MissingMethodException(target.GetType().Name, method);
        }
    }
}
