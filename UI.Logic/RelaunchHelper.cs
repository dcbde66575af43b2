using System;
using System.Runtime.InteropServices;

namespace UI.Logic
{
    public class RelaunchHelper
    {
        /// <summary>
        /// Returns an HRESULT, so zero means the restart was registered.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterApplicationRestart(
            string? pwzCommandLine, // Note that this parameter can only contain arguments and not the executable as listed in various documentation.
            RestartFlags dwFlags);

        /// <summary>
        /// Combine with OR; each set bit excludes one restart cause.
        /// </summary>
        [Flags]
        public enum RestartFlags
        {
            NONE = 0,
            RESTART_NO_CRASH = 1,
            RESTART_NO_HANG = 2,
            RESTART_NO_PATCH = 4,
            RESTART_NO_REBOOT = 8
        }
    }
}
