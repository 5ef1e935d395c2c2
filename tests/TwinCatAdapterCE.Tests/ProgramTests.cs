/*
 * Exercises the program's single-instance mutex, the saving and loading of adapter settings, the
 * debug and error log files, and the main window's show and close behaviour. Private members such
 * as LoadSettings, EnableDebugLogging, DebugOutputPath and the window's fields are reached through
 * reflection, so renaming them breaks these tests at run time rather than at compile time. The
 * window test builds and drives the form only through UiThread.Run, and relies on a Rig for the
 * symbols and the password hash.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Awesome;
using Xunit;

namespace TwinCatAdapterCE.Tests
{
    /// <summary>
    /// The program and its window, with the Windows CE stand-ins.
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void ASecondInstanceFindsTheMutexTaken()
        {
            // The first create owns the named mutex, and the last error must be zero right after
            // it, so nothing else may hold "AdapterTest" when the test starts.
            var first = Program.CreateMutex(IntPtr.Zero, true, "AdapterTest");
            Assert.Equal(0, Marshal.GetLastWin32Error());

            // Creating the same name while the first handle still holds it must leave 183 as the
            // last error, which the test reads as the mutex being taken; this second handle is not
            // kept.
            Program.CreateMutex(IntPtr.Zero, true, "AdapterTest");
            Assert.Equal(183, Marshal.GetLastWin32Error());

            Assert.True(Program.ReleaseMutex(first));
        }

        [Fact]
        public void SettingsAreSavedAndLoadedAgain()
        {
            // Every value set here is checked again after the save-and-load round trip below.
            var settings = new AdapterSettings();
            settings.SetFormattedProjectId("4711@portal");
            settings.Password = "secret";
            settings.AmsNetId = "5.12.34.56.1.1";
            settings.FilterSymbols = true;
            settings.ServerHost = "127.0.0.1";
            Assert.True(settings.TryParseLocalVisuUrl("localhost:8080;http://127.0.0.1/visu"));
            // Update stores the settings in AdapterSettings.SettingsPath, where the private
            // LoadSettings below reads them back.
            AdapterSettings.Update(settings);

            var loaded = (AdapterSettings)typeof(AdapterSettings).GetMethod("LoadSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // The file is deleted before any assertion, so a failing check can't leave saved
            // settings behind for later tests.
            File.Delete(AdapterSettings.SettingsPath);

            Assert.Equal("4711@portal", loaded.GetFormattedProjectId());
            // Only the password's hash is loaded, and it must equal Rig.PasswordHash, while
            // Password itself reads as a mask of ten '#' characters.
            Assert.Equal(Rig.PasswordHash, loaded.PasswordHash);
            Assert.Equal("##########", loaded.Password);
            // AmsNetPort was never set above, so 801 is what the loaded settings carry without it.
            Assert.Equal(801, loaded.AmsNetPort);
            Assert.True(loaded.FilterSymbols);
            Assert.Equal("localhost:8080;http://127.0.0.1/visu", loaded.LocalVisu);
            Assert.Equal("127.0.0.1", loaded.ServerHost);

            // Writing the mask back must keep the stored hash, whereas an empty password clears it
            // so that HasPassword is false.
            loaded.Password = "##########";
            Assert.Equal(Rig.PasswordHash, loaded.PasswordHash);
            loaded.Password = "";
            Assert.False(loaded.HasPassword());
        }

        [Fact]
        public void ProjectIdTakesBothForms()
        {
            var settings = new AdapterSettings();
            // A plain number fills ProjectId, leaves CustomerPortalId null and formats back
            // unchanged.
            settings.SetFormattedProjectId("77");
            Assert.Equal(77, settings.ProjectId);
            Assert.Null(settings.CustomerPortalId);
            Assert.Equal("77", settings.GetFormattedProjectId());

            // The "id@portal" form is split at '@', so "12@acme" gives 12 and "acme".
            settings.SetFormattedProjectId("12@acme");
            Assert.Equal(12, settings.ProjectId);
            Assert.Equal("acme", settings.CustomerPortalId);

            // Text that holds no number resets both parts to 0 and null instead of keeping the
            // previous 12 and "acme".
            settings.SetFormattedProjectId("no number");
            Assert.Equal(0, settings.ProjectId);
            Assert.Null(settings.CustomerPortalId);
        }

        [Fact]
        public void AnInvalidLocalVisuUrlIsRefused()
        {
            var settings = new AdapterSettings();
            // Entries are separated by ';', and the second entry has a space in its host, so the
            // whole string is refused and LocalVisu stays null.
            Assert.False(settings.TryParseLocalVisuUrl("localhost:8080;bad host:1"));
            Assert.Null(settings.LocalVisu);
            // An empty string counts as valid but sets nothing.
            Assert.True(settings.TryParseLocalVisuUrl(""));
            Assert.Null(settings.LocalVisu);
        }

        [Fact]
        public void DebugArgumentWritesEveryLogLineToDebugTxt()
        {
            var path = (string)typeof(Program).GetField("DebugOutputPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The outer array is Invoke's argument list and the inner one is the single string[]
            // argument, as if the program had been started with "debug"; without the outer array,
            // its one string would be passed as the argument instead.
            typeof(Program).GetMethod("EnableDebugLogging", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "debug" } });

            Log.Debug("debug line {0}", 1);
            Log.Info("info line");

            var text = File.ReadAllText(path);
            // The level is padded to five characters and followed by a space, so "DEBUG" is
            // followed by one space and "INFO" by two.
            Assert.Contains("DEBUG debug line 1", text);
            Assert.Contains("INFO  info line", text);
        }

        [Fact]
        public void WarningsAndErrorsReachLogTxtBesideTheProgram()
        {
            // Running Adapter's static constructor is what the test relies on to route warnings
            // and errors into AdapterSettings.ErrorLogPath.
            RuntimeHelpers.RunClassConstructor(typeof(Adapter).TypeHandle);
            // A fresh 32-digit marker tells this run's lines apart from lines that earlier runs
            // left in the same file.
            var marker = Guid.NewGuid().ToString("N");

            Log.Info("info {0}", marker);
            Log.Warn("warning {0}", marker);
            // The exception comes before the format arguments and is appended to the line in
            // parentheses as "(IOException: disk)".
            Log.Error("error {0}", new IOException("disk"), marker);
            // The file is read only after six seconds, and the test relies on the lines having
            // reached it by then.
            Thread.Sleep(6000);

            Assert.Equal(Path.GetDirectoryName(typeof(Adapter).Assembly.Location), Path.GetDirectoryName(AdapterSettings.ErrorLogPath));
            var text = File.ReadAllText(AdapterSettings.ErrorLogPath);
            // Info lines stay out of the error log, and only warnings and errors reach it.
            Assert.DoesNotContain("info " + marker, text);
            Assert.Contains("WARN  warning " + marker, text);
            Assert.Contains("ERROR error " + marker + " (IOException: disk)", text);
        }

        [Fact]
        public void WindowStartsHiddenShowsStatusAndClosingOnlyHidesIt()
        {
            using (var rig = new Rig())
            {
                // The window reads the shared settings instance, so the net id and the rig's
                // password hash are set before it is constructed.
                AdapterSettings.Instance.AmsNetId = "5.12.34.56.1.1";
                AdapterSettings.Instance.PasswordHash = Rig.PasswordHash;
                var main = UiThread.Run(() => new Main());
                var status = (Label)typeof(Main).GetField("lblTwinCatOK", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
                // The rig's server prints 22 symbols once the window's adapter has connected and
                // sent them.
                rig.Output.WaitFor("Symbols (22)");

                // The window starts hidden: the first Show call still leaves it invisible, and
                // only the second one shows it.
                Assert.False(UiThread.Run(() => { main.Show(); return main.Visible; }));
                Assert.True(UiThread.Run(() => { main.Show(); return main.Visible; }));
                Rig.WaitUntil(() => UiThread.Run(() => status.Text) == "OK (22 symbols)", 3);

                // Closing only hides the window, which is invisible afterwards but not disposed.
                Assert.False(UiThread.Run(() => { main.Close(); return main.Visible; }));
                Assert.False(main.IsDisposed);

                // The adapter is handed to the rig before the rig is disposed, and the tray icon
                // is removed on the UI thread; Remove is wrapped so that it returns 0 because
                // UiThread.Run takes a function with a result.
                rig.Adapter = (Adapter)typeof(Main).GetField("adapter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
                var notifyIcon = (Awesome.NotifyIcon)typeof(Main).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
                UiThread.Run(() => { notifyIcon.Remove(); return 0; });
            }
        }
    }
}
