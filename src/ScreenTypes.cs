using System;

// Matches a type, or any of its base types, by full name, so callers need no reference
// to the assembly that defines it.
namespace BLCharacterImport
{
    internal static class ScreenTypes
    {
        public static bool IsOrDerivesFrom(Type type, string fullName)
        {
            // walk the inheritance chain, so a derived type still matches
            for (var current = type; current != null; current = current.BaseType)
            {
                // Comparison is by exact full name, so generic or nested types must be given in
                // their runtime full-name form.
                if (current.FullName == fullName) return true;
            }
            return false;
        }
    }
}
