/*
 * Compares two distinguished names case-insensitively from their first "dc=" onward, so
 * "CN=A,DC=Corp,DC=Local" matches "ou=b,dc=corp,dc=local"; a name without "dc=" is compared whole.
 */
using System;

namespace AldaNex.Enterprise.Utils
{
    public static class BaseDnEx
    {
        public static bool DCMatch(this string dn1, string dn2)
        {
            return Substring_DC(dn1).ToLower().Equals(Substring_DC(dn2).ToLower());
        }

        public static string Substring_DC(string s)
        {
            int findDC = s.IndexOf("dc=", System.StringComparison.OrdinalIgnoreCase);
            if (findDC > -1)
            {
                return s.Substring(findDC);
            }
            else
            {
                return s;
            }
        }
    }
}
