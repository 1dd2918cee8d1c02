/*
 * Runs the action only when the value is non-null.
 */
using System;

namespace RepoSteamTransport
{
    internal static class ObjectLetExtensions
    {
        public static void Let<T>(this T obj, Action<T> action)
        {
            if (obj != null) action(obj);
        }
    }
}
