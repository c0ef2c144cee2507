/*
 * Unpacks an MSI stored as a manifest resource of this assembly into the temp folder and starts
 * msiexec on it, with options taken from this executable's own command line. Main parses the
 * arguments into ParsedOptions first. If the resulting msiexec arguments ask for a fully silent UI
 * and the process is not an Administrator, it relaunches itself through the runas verb and stops,
 * so the elevated copy repeats the whole path. Otherwise it finds the resource, derives the temp
 * file name, writes the file, builds "/i" or "/x" arguments and starts msiexec without waiting for
 * it to exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace SyvoVex.Exe.Installer
{
    public class Installer
    {
        private const string MsiExtension = ".msi";
        /// <summary>
        /// ExtractMsiFileName keeps the resource name from the first occurrence of this text
        /// onward, so the resource name must contain it.
        /// </summary>
        private const string MsiFilePrefix = "SyvoVex_";

        public static void Main(string[] args)
        {
            var parsed = ParseCommandLine(args);
            // The check runs on normalized arguments, so a bare "/s" also counts: it becomes "/qn"
            // and forces elevation, while "/s /v/passive" does not.
            if (NeedsElevationForQuietInstall(parsed) && !IsCurrentProcessElevated())
            {
                // The raw args are passed on so the elevated copy parses them again itself; this
                // process then ends without installing anything.
                RelaunchSelfElevated(args);
                return;
            }

            var msiResourceName = FindMsiResourceName();
            var msiFileName = ExtractMsiFileName(msiResourceName);
            var tempPath = Path.Combine(Path.GetTempPath(), msiFileName);

            // Main calls the ParsedOptions overload so the arguments are not parsed a second time.
            var (arguments, executablePath) = PrepareInstallation(tempPath, msiResourceName, parsed);
            var startInfo = new ProcessStartInfo(executablePath, arguments)
            {
                UseShellExecute = false,
            };
            StartProcess(startInfo);
        }

        /// <summary>
        /// Copies the embedded MSI to <paramref name="tempPath"/> and builds the msiexec argument list
        /// from the provided command-line arguments.
        /// </summary>
        public static (string Arguments, string ExecutablePath) PrepareInstallation(
            string tempPath, string msiResourceName, string[] args)
        {
            // Produces the same result as Main's path, only starting from the raw argument array.
            var parsed = ParseCommandLine(args);
            return PrepareInstallation(tempPath, msiResourceName, parsed);
        }

        internal static (string Arguments, string ExecutablePath) PrepareInstallation(
            string tempPath, string msiResourceName, ParsedOptions parsed)
        {
            // The MSI file must exist at tempPath before msiexec is started on it; building the
            // arguments only uses the path string.
            CopyMsiToTempDir(tempPath, msiResourceName);
            var arguments = BuildArguments(tempPath, parsed);
            var executablePath = GetMsiPath();
            return (arguments, executablePath);
        }

        /// <summary>
        /// Parses the command line arguments into a <see cref="ParsedOptions"/> record.
        /// Handles /s (silent), /x (uninstall), and /v (MSI parameters) flags.
        /// </summary>
        public static ParsedOptions ParseCommandLine(string[] args)
        {
            var silent = false;
            var isUninstall = false;
            var msiExecArgs = "";

            // Quote again a /v value whose quotes the shell stripped, so all its space-separated parts stay in it
            var commandLine = string.Join(" ", args.Select(arg => Regex.Replace(arg, @"^([/-][vV])([^""].*\s.*)$",
                m => $"{m.Groups[1].Value}\"{m.Groups[2].Value.Replace("\"", "\\\"")}\"", RegexOptions.Singleline)));
            // The rejoined string is walked one character at a time. For example, the args ["/s",
            // "/v\"ADDLOCAL=A /qn\""] yield Silent = true at "/s", and the quoted "/v" value
            // "ADDLOCAL=A /qn".
            var i = 0;
            while (i < commandLine.Length)
            {
                if (char.IsWhiteSpace(commandLine[i])) { i++; continue; }

                // Tokens starting with '/' or '-' are flags; any other token is skipped whole, so
                // stray words are ignored.
                if (commandLine[i] is '/' or '-')
                {
                    (silent, isUninstall, msiExecArgs, i) = ProcessFlag(commandLine, i, silent, isUninstall, msiExecArgs);
                    continue;
                }

                i = SkipToken(commandLine, i);
            }

            // Fallback: extract ADDLOCAL from args string array when not found in commandLine
            if (string.IsNullOrWhiteSpace(msiExecArgs))
                msiExecArgs = ExtractAddLocalFromArgs(args);

            // Normalization runs after the fallback, so "/qn" is also appended to an ADDLOCAL
            // value that was recovered from args.
            msiExecArgs = NormalizeMsiExecArgs(msiExecArgs, silent);

            return new ParsedOptions(silent, isUninstall, msiExecArgs);
        }

        /// <summary>
        /// Scans the raw args array for a token containing ADDLOCAL= and returns it as-is.
        /// </summary>
        internal static string ExtractAddLocalFromArgs(string[] args)
        {
            // Example: the separate args "/v" and "ADDLOCAL=A" leave an empty "/v" value, because
            // ExtractQuotedValue stops at the space, so this scan returns "ADDLOCAL=A". Only the
            // first match counts, and any text after ADDLOCAL= in that arg is kept.
            foreach (var arg in args)
            {
                var idx = arg.IndexOf("ADDLOCAL=", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0) return arg[idx..].Trim();
            }
            return "";
        }

        // Returns updated (silent, isUninstall, msiExecArgs, nextIndex)
        internal static (bool Silent, bool IsUninstall, string MsiExecArgs, int Next) ProcessFlag(
            string commandLine, int i, bool silent, bool uninstall, string msiExecArgs)
        {
            // On entry, i points at the '/' or '-' that starts the flag; a lone slash at the end
            // of the string leaves everything unchanged.
            i++; // skip '/'
            if (i >= commandLine.Length) return (silent, uninstall, msiExecArgs, i);

            var flag = char.ToLowerInvariant(commandLine[i]);

            // "/s" and "/x" only count when no letter or digit follows, so "/silent" or "/x64"
            // fall through to SkipToken. In "/s/x", the returned index lands on the second '/',
            // and the loop handles that flag next.
            if (flag == 's' && !IsFollowedByAlphanumeric(commandLine, i))
                return (true, uninstall, msiExecArgs, i + 1);

            if (flag == 'x' && !IsFollowedByAlphanumeric(commandLine, i))
                return (silent, true, msiExecArgs, i + 1);

            // Any flag starting with 'v' is treated as /v, and the text after the 'v' becomes the
            // value. A later /v replaces an earlier one.
            if (flag == 'v')
            {
                i++; // move past 'v'
                var value = ExtractQuotedValue(commandLine, ref i);
                return (silent, uninstall, value, i);
            }

            // Unknown flags are skipped up to the next whitespace.
            return (silent, uninstall, msiExecArgs, SkipToken(commandLine, i));
        }

        internal static string NormalizeMsiExecArgs(string msiExecArgs, bool silent)
        {
            // A null input becomes empty, so an absent value still goes through the silent
            // handling.
            var normalized = (msiExecArgs ?? string.Empty).Trim();
            // The token "/quite" in any letter case is rewritten to "/quiet", but only as a whole
            // whitespace-separated token.
            normalized = Regex.Replace(normalized, @"(?i)(^|\s)/quite(?=\s|$)", "$1/quiet");

            // Example: silent with "ADDLOCAL=A" gives "ADDLOCAL=A /qn"; silent with "/passive"
            // stays unchanged; without /s nothing is added.
            if (silent && !HasExplicitUiMode(normalized))
                normalized = string.IsNullOrEmpty(normalized) ? "/qn" : $"{normalized} /qn";

            return normalized;
        }

        /// <summary>
        /// Matches /qn, /qb, /qb!, /qr, /qf, /quiet and /passive, in any letter case, only as whole
        /// tokens.
        /// </summary>
        internal static bool HasExplicitUiMode(string msiExecArgs) =>
            Regex.IsMatch(msiExecArgs ?? string.Empty, @"(?i)(^|\s)/(qn|qb!?|qr|qf|quiet|passive)(?=\s|$)");

        /// <summary>
        /// Only the fully silent modes trigger the elevated relaunch; /passive and /qb do not.
        /// </summary>
        internal static bool NeedsElevationForQuietInstall(ParsedOptions options) =>
            Regex.IsMatch(options.MsiExecArgs ?? string.Empty, @"(?i)(^|\s)/(qn|quiet)(?=\s|$)");

        internal static bool IsCurrentProcessElevated()
        {
            // Outside Windows this always reports the process as not elevated.
            if (!OperatingSystem.IsWindows())
                return false;

            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        internal static void RelaunchSelfElevated(string[] args)
        {
            // Environment.ProcessPath is tried first, then the main module's file name; if neither
            // is available, an exception is thrown.
            var executablePath = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName
                ?? throw new InvalidOperationException("Unable to determine installer executable path.");

            // Each argument is quoted as needed so the relaunched process receives the same array.
            var arguments = string.Join(" ", args.Select(QuoteArgument));
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
            };

            // Process.Start returns at once without waiting. Win32 error 1223 is the code for a
            // declined UAC prompt and is only reported; every other failure propagates to Main.
            try
            {
                Process.Start(startInfo);
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                Console.WriteLine("Elevation was canceled by the user.");
            }
        }

        /// <summary>
        /// Example: the argument a b"c becomes "a b\"c", with the inner quote escaped and the whole
        /// value wrapped in quotes. An argument with no whitespace or quotes is returned as is.
        /// </summary>
        internal static string QuoteArgument(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                return "\"\"";

            if (!arg.Any(char.IsWhiteSpace) && !arg.Contains('"'))
                return arg;

            var escaped = arg.Replace("\\", "\\\\").Replace("\"", "\\\"");
            return $"\"{escaped}\"";
        }

        /// <summary>
        /// Returns the index of the next whitespace character, or the string length if there is
        /// none.
        /// </summary>
        internal static int SkipToken(string s, int i)
        {
            while (i < s.Length && !char.IsWhiteSpace(s[i])) i++;
            return i;
        }

        /// <summary>
        /// Returns false when pos is the last character.
        /// </summary>
        internal static bool IsFollowedByAlphanumeric(string s, int pos)
        {
            var next = pos + 1;
            return next < s.Length && char.IsLetterOrDigit(s[next]);
        }

        /// <summary>
        /// On entry, i points just past the 'v', and on return it points past the value. In a
        /// quoted value, \" becomes a quote and an unclosed quote takes the rest of the string. An
        /// unquoted value runs to the next whitespace and is empty if whitespace follows at once.
        /// </summary>
        internal static string ExtractQuotedValue(string commandLine, ref int i)
        {
            if (i >= commandLine.Length) return "";
            if (commandLine[i] == '"')
            {
                i++; // skip opening quote
                var sb = new StringBuilder();
                while (i < commandLine.Length)
                {
                    if (commandLine[i] == '\\' && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                    {
                        sb.Append('"');
                        i += 2;
                        continue;
                    }
                    if (commandLine[i] == '"') { i++; return sb.ToString(); }
                    sb.Append(commandLine[i]);
                    i++;
                }
                return sb.ToString();
            }

            var start = i;
            while (i < commandLine.Length && !char.IsWhiteSpace(commandLine[i])) i++;
            return commandLine[start..i];
        }

        /// <summary>Finds the first MSI resource embedded in this assembly.</summary>
        public static string FindMsiResourceName()
        {
            // Takes the first resource, in manifest order, whose name ends in ".msi" in any letter
            // case.
            var msiResourceName = typeof(Installer).Assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(MsiExtension, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(msiResourceName))
                throw new InvalidOperationException("Embedded MSI resource not found in assembly.");
            Console.WriteLine($"Found MSI resource: {msiResourceName}");
            return msiResourceName;
        }

        /// <summary>
        /// Derives the MSI file name from the embedded MSI resource name by stripping the assembly prefix.
        /// Example: "SyvoVex.Exe.Installer.SyvoVex_2021_1.4.0.msi" → "SyvoVex_2021_1.4.0.msi"
        /// </summary>
        public static string ExtractMsiFileName(string msiResourceName)
        {
            // The search is ordinal and case-sensitive; a name without the prefix throws rather
            // than producing a file name.
            var index = msiResourceName.IndexOf(MsiFilePrefix, StringComparison.Ordinal);
            if (index < 0)
                throw new InvalidOperationException(
                    $"Embedded MSI resource name '{msiResourceName}' does not contain expected prefix '{MsiFilePrefix}'.");

            return msiResourceName[index..];
        }

        /// <summary>Copies the named embedded MSI resource to <paramref name="tempPath"/>.</summary>
        public static void CopyMsiToTempDir(string tempPath, string msiResourceName)
        {
            // If the resource stream is null, the copy is skipped and an empty file is left at
            // tempPath. FileMode.Create overwrites any existing file.
            using var msiStream = typeof(Installer).Assembly.GetManifestResourceStream(msiResourceName);
            Console.WriteLine($"MSI : {msiResourceName}");
            using var outputStream = new FileStream(tempPath, FileMode.Create);
            msiStream?.CopyTo(outputStream);
        }

        /// <summary>Builds the msiexec command-line arguments for the given options.</summary>
        public static string BuildArguments(string tempPath, ParsedOptions options)
        {
            // The path is wrapped in quotes, and MsiExecArgs is appended verbatim after it.
            var operation = options.IsUninstall ? "/x" : "/i";
            var args = $"{operation} \"{tempPath}\"";
            if (!string.IsNullOrEmpty(options.MsiExecArgs))
                args += $" {options.MsiExecArgs}";
            Console.WriteLine("arguments : " + args);
            return args;
        }

        /// <summary>Resolves the path to msiexec.exe.</summary>
        public static string GetMsiPath()
        {
            // Looks in the Windows system folder first and falls back to the bare name, leaving
            // the lookup to process start.
            var msiPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
            if (!File.Exists(msiPath))
            {
                Console.WriteLine($"Warning: msiexec not found at expected path '{msiPath}', falling back to name resolution.");
                msiPath = "msiexec.exe";
            }
            Console.WriteLine("Executable path: " + msiPath);
            return msiPath;
        }

        /// <summary>Starts the MSI process with the given arguments.</summary>
        public static void StartProcess(ProcessStartInfo startInfo)
        {
            // Launch failures are only written to the console, so Main still returns normally.
            try
            {
                Process.Start(startInfo);
                Console.WriteLine("MSI installation started.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error launching MSI: {ex.Message}");
            }
        }

        /// <summary>Uninstalls the embedded MSI unconditionally.</summary>
        public static void Uninstall()
        {
            // Repeats Main's extract-and-launch steps, but with no argument parsing and no
            // elevation check, always using /quiet.
            var msiResourceName = FindMsiResourceName();
            var msiFileName = ExtractMsiFileName(msiResourceName);
            var tempPath = Path.Combine(Path.GetTempPath(), msiFileName);
            CopyMsiToTempDir(tempPath, msiResourceName);
            var startInfo = new ProcessStartInfo(GetMsiPath(), $"/x \"{tempPath}\" /quiet") { UseShellExecute = false };
            StartProcess(startInfo);
        }

        /// <summary>Parsed command-line options for the installer executable.</summary>
        public record ParsedOptions(bool Silent, bool IsUninstall, string MsiExecArgs);
    }
}
