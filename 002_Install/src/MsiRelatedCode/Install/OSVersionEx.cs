/*
 * Tells whether the running system is Windows XP, reading Environment.OSVersion anew on each
 * Version call; SystemInfo builds a fresh, stateless instance every time.
 */
using System;

namespace Garbenia.Install
{
    public class OSVersionEx
    {
        public enum WindowsVersion
        {
            Other,
            WindowsXP
        }

        /// <summary>
        /// The version of the running system
        /// </summary>
        public static OSVersionEx SystemInfo
        {
            get { return new OSVersionEx(); }
        }

        public WindowsVersion Version
        {
            get
            {
                OperatingSystem os = Environment.OSVersion;

                // Windows XP is Windows NT 5.1
                if (os.Platform == PlatformID.Win32NT && os.Version.Major == 5 && os.Version.Minor == 1)
                    return WindowsVersion.WindowsXP;

                // Every other platform or NT version, such as 5.0 or 5.2, falls through to Other.
                return WindowsVersion.Other;
            }
        }
    }
}
