/*
 * Returns the path of the 64-bit system directory; a 32-bit process (4-byte pointers) on 64-bit
 * Windows uses the Sysnative alias, because its System32 path is redirected.
 */
using System;
using System.IO;

namespace AldaNex.Enterprise.Utils
{
    public static class Enviroment
    {
        public static string GetSystemFolder()
        {
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            if (IntPtr.Size == 4 && Environment.Is64BitOperatingSystem)
                return Path.Combine(windowsDir, "Sysnative");
            else
                return Path.Combine(windowsDir, "System32");
        }
    }
}
