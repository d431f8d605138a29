/*
 * Creates one Harmony instance and runs a class processor on every loadable type in this assembly.
 * Types in the UiExt namespace are skipped. Types without patch attributes are processed too, but
 * they patch nothing.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bannerlord.UIExtenderEx;

namespace BLCharacterImport
{
    internal static class HarmonyPatches
    {
        public static void Apply()
        {
            var harmony = new Harmony("galridor.charimport");
            foreach (Type type in LoadableTypes(typeof(SubModuleImport).Assembly))
            {
                // Types in the UiExt namespace are left to UIExtenderEx.
                if (type.Namespace == "BLCharacterImport.UiExt")
                    continue;
                harmony.CreateClassProcessor(type).Patch();
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that failed to load appear as nulls here. They are dropped so the
                // remaining patches still apply.
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
