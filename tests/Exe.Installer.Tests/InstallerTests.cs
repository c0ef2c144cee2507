/*
 * Tests for the installer: writing the embedded MSI to disk, building msiexec argument strings,
 * turning command-line flags into msiexec options, deciding when a quiet install needs elevation,
 * and starting msiexec. The tests that launch a process go through RunWithPath, which swaps PATH
 * and Console.Out so the installer finds a stub msiexec (or none) and its console messages can be
 * checked.
 */
using System;
using System.IO;
using Xunit;

namespace SyvoVex.Exe.Installer.Tests
{
    public class InstallerTests
    {
        private const string ResourceName = "SyvoVex.Exe.Installer.SyvoVex_2021_1.4.0.msi";

        private static string StubsDir()
        {
            // Walks up from the test binary folder until an ancestor holds a "stubs" directory, so
            // one must exist above the build output.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return Path.Combine(dir.FullName, "stubs");
        }

        /// <summary>
        /// PATH and Console.Out are process-wide, so both are restored in finally even when the
        /// action throws; output is returned only when it does not.
        /// </summary>
        private static string RunWithPath(string path, Action action)
        {
            var oldPath = Environment.GetEnvironmentVariable("PATH");
            var oldOut = Console.Out;
            var output = new StringWriter();
            Environment.SetEnvironmentVariable("PATH", path);
            Console.SetOut(output);
            try { action(); }
            finally
            {
                Console.SetOut(oldOut);
                Environment.SetEnvironmentVariable("PATH", oldPath);
            }
            return output.ToString();
        }

        [Fact]
        public void Install_WritesEmbeddedMsiAndBuildsInstallArguments()
        {
            var tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".msi");
            // The second tuple element is not checked here.
            var (arguments, _) = Installer.PrepareInstallation(tempPath, Installer.FindMsiResourceName(), Array.Empty<string>());

            // The written file must match the stub MSI byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(StubsDir(), "SyvoVex_2021_1.4.0.msi")), File.ReadAllBytes(tempPath));
            Assert.Equal($"/i \"{tempPath}\"", arguments);
            File.Delete(tempPath);
        }

        [Fact]
        public void Main_StartsMsiexecFoundOnPath()
        {
            // Putting stubs first makes its msiexec win over any other on PATH.
            var output = RunWithPath(StubsDir() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"),
                () => Installer.Main(Array.Empty<string>()));

            Assert.Contains("MSI installation started.", output);
        }

        [Fact]
        public void Uninstall_WithoutMsiexec_ReportsErrorWithoutThrowing()
        {
            // A new GUID-named folder is the whole PATH, so no msiexec can be found; the error
            // must be printed, not thrown.
            var output = RunWithPath(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), Installer.Uninstall);

            Assert.Contains("Error launching MSI: ", output);
        }

        [Fact]
        public void Uninstall_FlagBuildsUninstallArguments()
        {
            var arguments = Installer.BuildArguments("p.msi", Installer.ParseCommandLine(new[] { "/x" }));

            Assert.Equal("/x \"p.msi\"", arguments);
        }

        /// <summary>
        /// In these cases /v content is passed on without its outer quotes, /s becomes /qn unless a
        /// /v option follows, and "/quite" comes out as "/quiet".
        /// </summary>
        [Theory]
        [InlineData(new[] { "/v\"ADDLOCAL=Core,Docs /passive\"" }, "ADDLOCAL=Core,Docs /passive")]
        [InlineData(new[] { "/vADDLOCAL=Core INSTALLDIR=\"C:\\My App\"", "/s" }, "ADDLOCAL=Core INSTALLDIR=\"C:\\My App\" /qn")]
        [InlineData(new[] { "ADDLOCAL=Core" }, "ADDLOCAL=Core")]
        [InlineData(new[] { "/v\"/quite\"" }, "/quiet")]
        [InlineData(new[] { "/s" }, "/qn")]
        [InlineData(new[] { "/s", "/v\"/passive\"" }, "/passive")]
        public void ParseCommandLine_BuildsMsiExecOptions(string[] args, string expected)
        {
            Assert.Equal(expected, Installer.ParseCommandLine(args).MsiExecArgs);
        }

        [Theory]
        [InlineData("/qn", true)]
        [InlineData("ADDLOCAL=Core /quiet", true)]
        [InlineData("/passive", false)]
        public void QuietOptions_NeedElevation(string msiExecArgs, bool expected)
        {
            // /qn and /quiet need elevation, but /passive does not.
            Assert.Equal(expected, Installer.NeedsElevationForQuietInstall(new Installer.ParsedOptions(false, false, msiExecArgs)));
        }

        [Fact]
        public void ExtractMsiFileName_WithoutPrefix_Throws()
        {
            // The resource namespace prefix is removed, and a name without that prefix throws.
            Assert.Equal("SyvoVex_2021_1.4.0.msi", Installer.ExtractMsiFileName(ResourceName));
            Assert.Throws<InvalidOperationException>(() => Installer.ExtractMsiFileName("Other.Product_1.0.msi"));
        }
    }
}
