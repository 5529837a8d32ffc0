/*
 * Picks the WinSparkle native update library that matches the bitness of the process and exposes
 * static calls to start it, stop it and run a check with its UI. WinSparklerizer is a base whose
 * virtuals do nothing. WinSparkle32 and WinSparkle64 override them with P/Invoke calls into
 * WinSparkle.dll or WinSparkle64.dll. The static class holds one shared shim, created on the first
 * call to any entry point and bound to a fixed appcast URL. Each entry point forwards straight to
 * that shim. UpdaterInit sets the URL and then initializes the library, so it is the call meant to
 * come first.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace com.dorsator.sync
{
    /// <summary>
    /// This is the base for the shims. Every virtual here does nothing, so a subclass that
    /// overrides only some calls turns the rest into no-ops.
    /// </summary>
    public abstract class WinSparklerizer
    {
        public WinSparklerizer()
        {
            // In case we don't want a custom Check URL
        }

        public WinSparklerizer(String CHECK_URL)
        {
            // do nothing
        }

        public virtual void UpdaterInit(bool do_check)
        {
            // Some subclasses can't handle some methods, so let the parent handle the blank case.
        }

        public virtual void UpdaterStop()
        {
            // Some subclasses can't handle some methods, so let the parent handle the blank case.
        }

        public virtual void UpdaterCheckWithUI()
        {
            // Some subclasses can't handle some methods, so let the parent handle the blank case.
        }

    }


    class WinSparkle
    {
        /// <summary>
        /// This is read only when the shared shim is first created. The value in effect at that
        /// moment is the one the library keeps for the rest of the process.
        /// </summary>
        static private String URL_TO_CHECK = @"https://downloads.example/SyncW/sync_v2_win.xml";

        /// <summary>
        /// 
        /// This class is a shim to WinSparkle DLLs.
        /// 
        /// </summary>

        #region winsparkle-class

        static private WinSparklerizer _winsparkle_object = null;

        /// <summary>
        /// This shim is used in 32-bit processes. Each P/Invoke method binds to the DLL on its
        /// first call rather than when the class loads. A missing DLL therefore shows up as an
        /// exception from the first entry point that reaches it.
        /// </summary>
        private class WinSparkle32 : WinSparklerizer
        {
            private String CHECK_URL;

            public WinSparkle32(String CHECK_URL)
            {
                this.CHECK_URL = CHECK_URL;
            }

            [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void win_sparkle_init();

            [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void win_sparkle_cleanup();

            /// <summary>
            /// Ansi marshaling converts the managed string to a narrow char* in the system code
            /// page for this call.
            /// </summary>
            [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern void win_sparkle_set_appcast_url(String url);

            [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern void win_sparkle_set_app_details(String company_name, String app_name, String app_version);

            [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern void win_sparkle_set_registry_path(String path);

            [DllImport("WinSparkle.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void win_sparkle_check_update_with_ui();

            /// <summary>
            /// The URL is set before init so the library starts with that feed. With do_check true,
            /// a check with UI runs right after init.
            /// </summary>
            public override void UpdaterInit(bool do_check)
            {
                win_sparkle_set_appcast_url(CHECK_URL);
                win_sparkle_init();
                if (do_check)
                {
                    win_sparkle_check_update_with_ui();
                }
            }

            /// <summary>
            /// This hands shutdown to the native library; the shim object itself stays in place.
            /// </summary>
            public override void UpdaterStop()
            {
                win_sparkle_cleanup();
            }

            public override void UpdaterCheckWithUI()
            {
                win_sparkle_check_update_with_ui();
            }
        }

        /// <summary>
        /// Same shim as WinSparkle32, bound to WinSparkle64.dll for 64-bit processes.
        /// </summary>
        private class WinSparkle64 : WinSparklerizer
        {
            private String CHECK_URL;

            public WinSparkle64(String CHECK_URL)
            {
                this.CHECK_URL = CHECK_URL;
            }

            [DllImport("WinSparkle64.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void win_sparkle_init();

            [DllImport("WinSparkle64.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void win_sparkle_cleanup();

            [DllImport("WinSparkle64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern void win_sparkle_set_appcast_url(String url);

            [DllImport("WinSparkle64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            public static extern void win_sparkle_set_app_details(String company_name, String app_name, String app_version);

            [DllImport("WinSparkle64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
            public static extern void win_sparkle_set_registry_path(String path);

            [DllImport("WinSparkle64.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void win_sparkle_check_update_with_ui();

            /// <summary>
            /// This follows the same order as the 32-bit shim: appcast URL first, then init, then
            /// an optional immediate check.
            /// </summary>
            public override void UpdaterInit(bool do_check)
            {
                win_sparkle_set_appcast_url(CHECK_URL);
                win_sparkle_init();
                if (do_check)
                {
                    win_sparkle_check_update_with_ui();
                }
            }

            public override void UpdaterStop()
            {
                win_sparkle_cleanup();
            }

            public override void UpdaterCheckWithUI()
            {
                win_sparkle_check_update_with_ui();
            }
        }

        #endregion

        #region winsparkle-entry-points

        /// <summary>
        /// This creates the shared shim once. After that, every entry point reuses it, so the
        /// chosen DLL and URL stay fixed for the process.
        /// </summary>
        static private void _default_init()
        {
            if (_winsparkle_object == null)
            {
                set_bitness(URL_TO_CHECK);
            }
        }

        /// <summary>
        /// Chooses the shim by the bitness of this process, the only one a native library loads
        /// into, and binds it to CHECK_URL.
        /// </summary>
        static private void set_bitness(String CHECK_URL)
        {
            // Is64BitProcess reports the process, not the OS. For example, a 32-bit process on
            // 64-bit Windows gets WinSparkle32 and loads WinSparkle.dll.
            if (!Environment.Is64BitProcess)
            {
                _winsparkle_object = new WinSparkle32(CHECK_URL);
            }
            else
            {
                _winsparkle_object = new WinSparkle64(CHECK_URL);
            }
        }

        /// <summary>
        /// do_check is passed through. True runs an update check with UI straight after
        /// initialization; false only initializes.
        /// </summary>
        static public void UpdaterInit(bool do_check)
        {
            _default_init();
            _winsparkle_object.UpdaterInit(do_check);
        }

        /// <summary>
        /// If no earlier entry point ran, this still creates the shim before calling cleanup on it.
        /// </summary>
        static public void UpdaterStop()
        {
            _default_init();
            _winsparkle_object.UpdaterStop();
        }

        /// <summary>
        /// This asks the library to check now and show its own UI for the result.
        /// </summary>
        static public void UpdaterCheckWithUI()
        {
            _default_init();
            _winsparkle_object.UpdaterCheckWithUI();
        }

        #endregion
    }

}
