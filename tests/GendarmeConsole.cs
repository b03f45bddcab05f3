/*
 * Gives tests throwaway folders, compiled sample assemblies and gendarme reports as strings. Every
 * external program runs with Root as its working directory, and Check writes its edited rules.xml
 * beside the assembly, so one folder holds one config at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Gendarme.Rules.UnityFlash.Tests
{
    /// <summary>
    /// Compiles sample assemblies with mcs and runs the gendarme console on them from the root of
    /// the checkout, as the README's start command does, with settings filled into rules.xml.
    /// </summary>
    static class GendarmeConsole
    {
        static readonly string Root = FindRoot();

        public static string NewFolder()
        {
            // Random names keep test instances apart; the folders are not removed afterwards.
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string folder, string name, string text)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        public static string Compile(string folder, string name, string source, params string[] references)
        {
            var output = Path.Combine(folder, name + ".dll");
            // Each reference adds " -r:path"; for example, ["api.dll"] gives " -r:api.dll".
            var options = string.Concat(references.Select(r => string.Format(" -r:{0}", r)));
            Run("mcs", string.Format("-target:library -out:{0}{1} {2}", output, options, Write(folder, name + ".cs", source)));
            return output;
        }

        /// <summary>
        /// Each setting is "Property=value".
        /// </summary>
        public static string Check(string assembly, params string[] settings)
        {
            var config = File.ReadAllText(Path.Combine(Root, "rules.xml"));
            // Splitting into at most two parts keeps any '=' that appears inside the value.
            foreach (var setting in settings.Select(s => s.Split(new[] { '=' }, 2)))
            {
                // Only properties whose value is empty in rules.xml get filled in; a setting for
                // any other property leaves the config unchanged.
                config = config.Replace(string.Format("property=\"{0}\" value=\"\"", setting[0]),
                    string.Format("property=\"{0}\" value=\"{1}\"", setting[0], setting[1]));
            }
            // Writing beside the assembly overwrites the config left by an earlier Check in the
            // same folder.
            var path = Write(Path.GetDirectoryName(assembly), "rules.xml", config);
            return Run("gendarme", string.Format("--config {0} --set unityflash {1}", path, assembly));
        }

        static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                // Reading all output before waiting avoids a hang when the child fills the pipe;
                // standard error is not captured.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries until it finds a folder holding rules.xml.
            while (!File.Exists(Path.Combine(folder.FullName, "rules.xml")))
                folder = folder.Parent;
            return folder.FullName;
        }
    }
}
