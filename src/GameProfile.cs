/*
 * Picks one profile string from the ids of the installed modules. Rules are checked in a fixed
 * order and the first match wins. With no match it returns "vanilla"; a null id is treated as
 * empty.
 */
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.ModuleManager;

namespace BLCharacterImport
{
    /// <summary>
    /// Detects the installed mod set and names the profile for the API.
    /// </summary>
    public static class GameProfile
    {
        public static string Detect()
        {
            List<string> ids = ModuleHelper.GetModules()
                .Select(m => m.Id ?? "")
                .ToList();

            // Order matters: a module set with both a "ROT-" module and TAOM yields "rot81".
            if (ids.Any(id => id.StartsWith("ROT-", System.StringComparison.OrdinalIgnoreCase)))
                return "rot81";
            if (ids.Any(id => string.Equals(id, "TAOM", System.StringComparison.OrdinalIgnoreCase)))
                return "taom";
            if (ids.Any(id =>
                    string.Equals(id, "NavalDLC", System.StringComparison.OrdinalIgnoreCase) ||
                    id.IndexOf("warsails", System.StringComparison.OrdinalIgnoreCase) >= 0))
                return "warsails";
            return "vanilla";
        }
    }
}
