// Reaches the Essentials' own internal installers (SetDefault/SetCurrent), as the platform code does.
using System.Reflection;

namespace MauiHost;

internal static class Internals
{
    public static void Call(Type type, string method, params object[] args)
        => type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);
}
