// A plain stand-in for the Unity engine's logger (UnityEngine.Debug), the only part of Unity that
// this library uses: it lets the library build and run outside a game.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
