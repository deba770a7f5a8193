/*
 * Thin wrappers over the plugin logger; calls to Info and Debug, including building their message
 * strings, are dropped from builds without the DEBUG symbol.
 */
using System.Diagnostics;

namespace BeastTribesFixesMod
{
    internal static class BTLog
    {
        [Conditional("DEBUG")]
        public static void Info(string msg)  { Plugin.Log.LogInfo(msg); }

        [Conditional("DEBUG")]
        public static void Debug(string msg) { Plugin.Log.LogDebug(msg); }

        public static void Warning(string msg) { Plugin.Log.LogWarning(msg); }
        public static void Error(string msg)   { Plugin.Log.LogError(msg);   }
    }
}
