/*
 * Entry point of the Windows CE adapter. It lets only one instance run, optionally copies log
 * output into a debug file, logs unhandled exceptions and runs the main form's message loop. The
 * named mutex is held for the whole run and released when the message loop ends.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Awesome;


namespace TwinCatAdapterCE
{
    static class Program
    {
        /// <summary>
        /// Static initialization reads AdapterSettings.UsedDataDirectory once, when Program is
        /// first used. The same string instance also serves as the lock for log writes.
        /// </summary>
        private static string DebugOutputPath = Path.Combine(AdapterSettings.UsedDataDirectory, "Debug.txt");

        const long ERROR_ALREADY_EXISTS = 183;

        [DllImport("coredll.dll", SetLastError = true)]
        public static extern IntPtr CreateMutex(IntPtr Attr, bool Own, string Name);
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern bool ReleaseMutex(IntPtr hMutex);

        [MTAThread]
        static void Main(string[] args)
        {
            // This prevents the app to run twice, since the assemblies are not signed we have to use
            // that Prevent running

            var hMutex = CreateMutex(IntPtr.Zero, true, "AnyVizAdapter");
            // The error code must be read right after CreateMutex, before another call can
            // overwrite it; SetLastError on the import is what makes it available.
            long lastError = Marshal.GetLastWin32Error();

            // ERROR_ALREADY_EXISTS means another process has already created the mutex, so this
            // instance exits.
            if (lastError == ERROR_ALREADY_EXISTS)
            {
                MessageBox.Show("AnyViz can be started only once. Please click on the Meltalix AnyViz icon in the taskbar");
                return;
            }

            try
            {
                EnableDebugLogging(args);
                CreateUnhandledExceptionHandler();
                Application.Run(new Main());
            }
            finally
            {
                ReleaseMutex(hMutex);
            }
        }

        private static void CreateUnhandledExceptionHandler()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Error("Unhandled exception", e.ExceptionObject as Exception);
            
        }

        

        private static void EnableDebugLogging(string[] args)
        {
            if (args == null)
                return;

            foreach (var arg in args)
            {
                // Any argument that contains "debug" in any case, such as "-Debug", turns on the
                // log file. The old file is deleted first, and the handler is subscribed only
                // once.
                if (arg != null && arg.IndexOf("debug", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (File.Exists(DebugOutputPath))
                    {
                        File.Delete(DebugOutputPath);
                    }

                    Log.OnLog += new EventHandler<LogEventArgs>(Log_OnLog);
                    
                    break;
                }
            }
        }

        static void Log_OnLog(object sender, LogEventArgs e)
        {
            try
            {
                // Log events may come from several threads, and the lock keeps their appends to
                // the file from overlapping. Errors are swallowed so that writing the debug file
                // cannot break the caller.
                lock (DebugOutputPath)
                {
                    using (var writer = new StreamWriter(DebugOutputPath, true))
                    {
                        writer.WriteLine(e.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
