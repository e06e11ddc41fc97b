// Stands in for the platform's own calls of the Essentials' internal installers (SetDefault/SetCurrent).
using System.Reflection;

namespace MauiHost;

internal static class Internals
{
    public static void Call(Type type, string method, params object[] args)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);
}
