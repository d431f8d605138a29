/*
 * Reports which required libraries are absent and whether the optional UI extender is present. A
 * check passes only when an assembly with the given simple name also exposes the given type.
 * Loaded assemblies are searched first, then Assembly.Load is tried by name. Any exception counts
 * as absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BLCharacterImport
{
    /// <summary>
    /// Probes Harmony and MCM as required dependencies and Bannerlord.UIExtenderEx as an optional one.
    /// </summary>
    internal static class DependencyCheck
    {
        private const string HarmonyAssembly = "0Harmony";
        private const string HarmonyType = "HarmonyLib.Harmony";
        private const string McmAssembly = "MCMv5";
        private const string McmType = "MCM.Abstractions.Base.Global.AttributeGlobalSettings`1";
        private const string UiExtenderAssembly = "Bannerlord.UIExtenderEx";
        private const string UiExtenderType = "Bannerlord.UIExtenderEx.UIExtender";

        /// <summary>Message shown when a required dependency is missing.</summary>
        public const string UserMessage =
            "GalriDor needs Harmony and MCM: enable Bannerlord.Harmony + Mod Configuration Menu, or TAOM.Dependencies.";

        /// <summary>
        /// Returns an empty list when both are present; otherwise names appear in the order
        /// Harmony, then MCM.
        /// </summary>
        public static List<string> Missing()
        {
            var missing = new List<string>();
            if (!IsLoaded(HarmonyAssembly, HarmonyType))
                missing.Add("Harmony");
            if (!IsLoaded(McmAssembly, McmType))
                missing.Add("MCM");
            return missing;
        }

        public static bool IsUiExtenderLoaded()
        {
            return IsLoaded(UiExtenderAssembly, UiExtenderType);
        }

        private static bool IsLoaded(string assemblyName, string typeName)
        {
            try
            {
                // Both the name and the type must match. A loaded assembly with the right name but
                // without the type falls through to Assembly.Load.
                if (AppDomain.CurrentDomain.GetAssemblies().Any(a =>
                        a.GetName().Name == assemblyName && a.GetType(typeName, throwOnError: false) != null))
                    return true;
                // Not yet loaded: Assembly.Load by name loads it if present.
                return Assembly.Load(assemblyName).GetType(typeName, throwOnError: false) != null;
            }
            catch (Exception)
            {
                // Covers Assembly.Load failing when no assembly of that name can be found, so a
                // missing dependency reads as false instead of throwing.
                return false;
            }
        }
    }
}
