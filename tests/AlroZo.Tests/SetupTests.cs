/*
 * Installs and uninstalls the product through the setup assembly's Installer, which the extern
 * alias brings in beside the main assembly, and checks what each step leaves behind. The install
 * test redirects ProgramData, LOCALAPPDATA and PUBLIC into a temp folder and installs there. It
 * checks files, shortcuts and the 64-bit uninstall key, confirms that the main program finds
 * itself through that key and the Start menu shortcut, then uninstalls and checks that all of it,
 * user data included, is gone. The finally restores the variables and removes the key even when an
 * assertion fails.
 */
extern alias setup;
using System;
using System.IO;
using System.Linq;
using AlroZo.Core;
using setup::AlroZo.Setup;
using Microsoft.Win32;
using Xunit;

namespace AlroZo.Tests
{
    // The installer reads process-wide environment variables: these tests run alone.
    [CollectionDefinition("setup", DisableParallelization = true)]
    public class SetupCollection { }

    [Collection("setup")]
    public class SetupTests
    {
        /// <summary>
        /// The uninstall key under HKEY_LOCAL_MACHINE, read and deleted in the 64-bit view.
        /// </summary>
        const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AlroZo";

        [Fact]
        public void Install_ThenUninstall_RemovesEverything()
        {
            string t = Path.Combine(Path.GetTempPath(), "alrozo-setup-" + Guid.NewGuid().ToString("N"));
            string[] vars = { "ProgramData", "LOCALAPPDATA", "PUBLIC" };
            // Saved in the same order as vars, so the finally can restore each variable by index.
            string[] old = vars.Select(Environment.GetEnvironmentVariable).ToArray();
            foreach (string v in vars) Environment.SetEnvironmentVariable(v, Path.Combine(t, v));
            string dir = Path.Combine(t, "Apps", "AlroZo");
            // What install should produce: the program, its uninstaller, a Start menu shortcut
            // under ProgramData and one on the public desktop.
            string[] files = { Path.Combine(dir, "AlroZo.exe"), Path.Combine(dir, "uninst.exe"),
                Path.Combine(t, "ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", "轻卸.lnk"),
                Path.Combine(t, "PUBLIC", "Desktop", "轻卸.lnk") };
            try
            {
                Assert.Null(Installer.ValidateDir(dir));
                // The no-op callback ignores progress reports.
                Installer.Install(dir, true, (p, s) => { });
                Assert.All(files, f => Assert.True(File.Exists(f), f));
                // An executable file starts with MZ, so a real program was installed and not an
                // empty file.
                Assert.Equal("MZ", File.ReadAllText(files[0]).Substring(0, 2));
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Key))
                {
                    // The uninstall command is the quoted uninstaller path followed by /uninstall.
                    Assert.Equal("\"" + files[1] + "\" /uninstall", k.GetValue("UninstallString"));
                    Assert.Equal(Installer.Version, k.GetValue("DisplayVersion"));
                }
                // The program lists itself from the key the setup wrote, and the shortcut leads to it.
                var apps = AppScanner.Scan();
                var self = Assert.Single(apps, a => a.Name == "轻卸" && a.Publisher == "mireza");
                // The Start menu shortcut leads back to the very object that the scan returned.
                Assert.Same(self, AppLocator.Find(apps, files[2], out _));
                Assert.Equal(dir, Installer.ExistingDir());

                string data = Path.Combine(t, "LOCALAPPDATA", "AlroZo");
                Directory.CreateDirectory(data);
                // A history file in the user data folder shows that uninstall also removes user
                // data.
                File.WriteAllText(Path.Combine(data, "history.json"), "[]");
                Installer.Uninstall(true, (p, s) => { });
                Assert.All(files, f => Assert.False(File.Exists(f), f));
                Assert.False(Directory.Exists(dir));
                Assert.False(Directory.Exists(data));
                Assert.Null(Installer.ExistingDir());
            }
            finally
            {
                for (int i = 0; i < vars.Length; i++) Environment.SetEnvironmentVariable(vars[i], old[i]);
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).DeleteSubKeyTree(Key, false);
                try { Directory.Delete(t, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void ValidateDir_RefusesRelativePathsAndDriveRoots()
        {
            // Any non-null result is a refusal: a relative name, the root of the temp drive and an
            // empty string are all rejected.
            Assert.NotNull(Installer.ValidateDir("AlroZo"));
            Assert.NotNull(Installer.ValidateDir(Path.GetPathRoot(Path.GetTempPath())));
            Assert.NotNull(Installer.ValidateDir(""));
        }
    }
}
