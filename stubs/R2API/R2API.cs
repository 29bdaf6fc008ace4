// Stand-in of the R2API library: its core and language plugins, and the SystemInitializer dependency injector.
using System;
using System.Collections.Generic;
using BepInEx;

namespace R2API
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class R2API : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bepis.r2api";
        public const string PluginName = "R2API";
        public const string PluginVersion = "1.0.0";
    }

    /// <summary>Holds the text of language tokens.</summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class LanguageAPI : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        public const string PluginName = "R2API.Language";
        public const string PluginVersion = "1.0.0";
        static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>Sets the text of a token; a later call for the same token replaces it.</summary>
        public static void Add(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("A token is needed.", nameof(key));
            texts[key] = value;
        }

        /// <summary>The text added for a token, or null when none was.</summary>
        public static string GetString(string token) => token != null && texts.TryGetValue(token, out var text) ? text : null;
    }
}

namespace R2API.Utils
{
    public static class SystemInitializerInjector
    {
        /// <summary>Makes the target type's [SystemInitializer] methods wait for the dependency type's.</summary>
        public static void InjectDependency(Type target, Type dependency) => RoR2.SystemInitializerAttribute.InjectDependency(target, dependency);
    }
}
