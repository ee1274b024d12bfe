// Stand-in for the client's Ixnevia.Extensions assembly: its list of built-in apps.
using System;
using System.Linq;

namespace Ixnevia.Extensions
{
    public static class Extensions
    {
        private static readonly string[] s_BuiltInApps = { "ixnevia.store", "ixnevia.settings", "ixnevia.overlay" };

        public static bool IsKnownIxneviaAppBuiltIn(string uid)
        {
            return s_BuiltInApps.Contains(uid, StringComparer.OrdinalIgnoreCase);
        }
    }
}
