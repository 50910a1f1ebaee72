/*
 * Checks whether the Visual C++ 2015 runtime for x64 or for x86 is installed, by reading its entry
 * under HKLM.
 */
using Microsoft.Win32;

namespace EasyPDF.Helpers.RedistributableChecker
{
    public enum RedistributablePackageVersion
    {
        VC_2015_CRT_x64,
        VC_2015_CRT_x86
    }

    public static class RedistributablePackage
    {
        /// <summary>
        /// Reads the Visual C++ runtime's "Installed" value from the Windows registry.
        /// </summary>
        public static bool IsInstalled(RedistributablePackageVersion version)
        {
            string platform = version == RedistributablePackageVersion.VC_2015_CRT_x64 ? "x64" : "x86";
            try
            {
                // Registry32 opens the 32-bit view of HKLM whatever the bitness of this process,
                // so both platforms are looked up in that one view.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                    .OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + platform))
                {
                    // A missing key, a value that is not an integer, or any value other than 1
                    // gives false.
                    return key?.GetValue("Installed") is int installed && installed == 1;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
