/*
 * These tests run the built SetEnv.exe under mono, with MONO_REGISTRY_PATH pointing into a fresh
 * temporary directory, so registry writes land as directories holding values.xml files that the
 * tests read back. Run starts the process, VendorKeys finds the key directories it wrote, and
 * Value pulls one string value out by regex. Paths written Windows-style, such as C:\, become
 * plain directory names inside the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SetEnv.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The path climbs four levels from the test output folder, so the Debug net48 build of the
        /// program must exist before these tests run.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../src/bin/Debug/net48/SetEnv.exe"));

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty directory,
        /// which Dispose deletes recursively.
        /// </summary>
        readonly string work = Directory.CreateTempSubdirectory("setenv").FullName;

        public void Dispose() => Directory.Delete(work, true);

        string Registry => Path.Combine(work, "reg", "LocalMachine", "software");

        int Run(string arguments, string lang = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments) { WorkingDirectory = work };
            start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(work, "reg");
            if (lang != null)
            {
                start.Environment["LANG"] = lang;
                // LC_ALL would override LANG, so it is removed to make the given locale take
                // effect.
                start.Environment.Remove("LC_ALL");
            }
            using var process = Process.Start(start);
            process.WaitForExit();
            return process.ExitCode;
        }

        // The two vendor keys directly under parent, WOW6432Node left out.
        static string[] VendorKeys(string parent)
        {
            // Fails the test unless exactly two non-wow6432node keys exist.
            string[] keys = Directory.GetDirectories(parent).Where(d => Path.GetFileName(d) != "wow6432node").ToArray();
            Assert.Equal(2, keys.Length);
            return keys;
        }

        static string Value(string key, string name)
        {
            // Only type="string" values match, and the name goes in unescaped, so names must not
            // hold regex metacharacters; null means the value was not written.
            Match match = Regex.Match(File.ReadAllText(Path.Combine(key, "values.xml")), "<value name=\"" + name + "\"\\s+type=\"string\">([^<]*)</value>");
            return match.Success ? match.Groups[1].Value : null;
        }

        [Fact]
        public void RegistryPath_WritesValuesUnderEachVendorKey()
        {
            // The empty e= must write nothing, and k0=v0 before @path must leave no values.xml at
            // the vendor root.
            Assert.Equal(0, Run(@"/R k0=v0,@path=Shop\Info,k=v,e="));
            string[] vendors = VendorKeys(Registry);
            foreach (string vendor in vendors)
            {
                string key = Path.Combine(vendor, "shop", "info");
                Assert.Equal("v", Value(key, "k"));
                Assert.Null(Value(key, "e"));
                Assert.False(File.Exists(Path.Combine(vendor, "values.xml")));
            }
            Assert.False(Directory.Exists(Path.Combine(Registry, "wow6432node")));

            // With this x86 folder present, the second run must also write the same vendor keys
            // under wow6432node.
            Directory.CreateDirectory(Path.Combine(work, @"C:\Program Files (x86)"));
            Assert.Equal(0, Run(@"/R @path=Shop\Info,k=v"));
            string[] wowVendors = VendorKeys(Path.Combine(Registry, "wow6432node"));
            Assert.Equal(vendors.Select(Path.GetFileName), wowVendors.Select(Path.GetFileName));
            foreach (string vendor in wowVendors)
            {
                Assert.Equal("v", Value(Path.Combine(vendor, "shop", "info"), "k"));
            }
        }

        [Fact]
        public void SystemProperties_WritesRegistryJsonLanguageAndCountry()
        {
            // The empty serial and the item bad without an equals sign are dropped, so only model
            // reaches the JSON, while de_DE.UTF-8 gives de for both language and country.
            Assert.Equal(0, Run("/P model=X1,serial=,bad", "de_DE.UTF-8"));
            foreach (string vendor in VendorKeys(Registry))
            {
                string key = Path.Combine(vendor, "system properties");
                Assert.Equal("X1", Value(key, "model"));
                Assert.Equal("de", Value(key, "language"));
                Assert.Equal("de", Value(key, "country"));
                Assert.Null(Value(key, "serial"));
            }
            Assert.Equal("{\"SysProperties\":{\"model\":\"X1\"}}",
                File.ReadAllText(Path.Combine(work, @"C:\System.sav\util\custom.json")));
        }

        [Fact]
        public void Update_CopiesPersonalMLIntoC()
        {
            // This is a real root folder, so names taken from the unique work directory avoid
            // clashes, and made records whether cleanup should remove the folder itself.
            string source = "/PersonalML";
            bool made = !Directory.Exists(source);
            string name = Path.GetFileName(work);
            string file = Path.Combine(source, name + ".txt");
            string folder = Path.Combine(source, name);
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(file, "top");
                File.WriteAllText(Path.Combine(folder, "inner.txt"), "inner");

                Assert.Equal(0, Run("/U"));

                string target = Path.Combine(work, @"C:\");
                Assert.Equal("top", File.ReadAllText(Path.Combine(target, name + ".txt")));
                Assert.Equal("inner", File.ReadAllText(Path.Combine(target, name, "inner.txt")));
            }
            finally
            {
                File.Delete(file);
                Directory.Delete(folder, true);
                if (made)
                {
                    Directory.Delete(source);
                }
            }
        }

        [Fact]
        public void Environment_ItemWithoutEqualsDoesNotStopLaterSwitches()
        {
            // Exit code 0 plus the later /R values prove that parsing went on past bad.
            Assert.Equal(0, Run("/E A=1,bad /R @path=Custom,k=v"));
            foreach (string vendor in VendorKeys(Registry))
            {
                Assert.Equal("v", Value(Path.Combine(vendor, "custom"), "k"));
            }
        }
    }
}
