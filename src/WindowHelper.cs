/*
 * Asks a UI window to become movable by looking up and invoking a MakeMovable instance method by
 * reflection; nothing happens if the method is absent or throws.
 */
using System;
using System.Reflection;
using Mafi.Unity.UiToolkit.Component;

namespace StoragePP
{
    public static class WindowHelper
    {
        public static void MakeDraggable(UiComponent window)
        {
            try
            {
                var mi = window.GetType().GetMethod("MakeMovable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                mi?.Invoke(window, null);
            }
            catch (Exception) { }
        }
    }
}
