using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace InstallJava.Tests
{
    // Runs the built InstallJava.exe as its users do (the README's test command builds it and gives a display),
    // on drive folders made here, and presses OK in its message box.
    public class InstallTests
    {
        const string AccessBridge = "com.sun.java.accessibility.AccessBridge";
        static readonly string Root = FindRoot(AppContext.BaseDirectory);
        static readonly string ExeFolder = Path.Combine(Root, "src", "bin", "Debug", "net48");
        readonly string work = Path.Combine(AppContext.BaseDirectory, "runs", Guid.NewGuid().ToString("N"));

        [Fact]
        public void InstallsIntoEachJavaTreeAndSkipsTheOthers()
        {
            var drive64 = Path.Combine(work, "c");
            var drive32 = Path.Combine(work, "d");
            var jdk64 = JavaTree(Path.Combine(drive64, "jdk64"), 0x8664);
            var oldProperties = "# old\nassistive_technologies=org.example.Other\nscreen_magnifier_present=true\n";
            File.WriteAllText(Path.Combine(jdk64, "lib", "accessibility.properties"), oldProperties);
            var jre32 = JavaTree(Path.Combine(drive32, "jre32"), 0x014C);
            var notBin = Path.Combine(drive64, "tools", "javaw.exe");
            Javaw(notBin, 0x8664);
            var noDll = JavaTree(Path.Combine(drive32, "nodll"), 0x014C, dll: false);
            var noExt = JavaTree(Path.Combine(drive32, "noext"), 0x8664, ext: false);
            var untouched = new[] { Path.GetDirectoryName(notBin), noDll, noExt }.ToDictionary(d => d, Files);

            var log = Run(drive64, drive32);

            AssertInstalled(jdk64, "64", log);
            Assert.Equal(new[] { "# old", $"assistive_technologies=org.example.Other,{AccessBridge}", "screen_magnifier_present=true" },
                File.ReadAllLines(Path.Combine(jdk64, "lib", "accessibility.properties")));
            Assert.Equal(oldProperties, File.ReadAllText(Path.Combine(jdk64, "lib", "accessibility.properties.backup")));
            AssertInstalled(jre32, "32", log);
            Assert.Equal($"assistive_technologies={AccessBridge}", File.ReadAllLines(Path.Combine(jre32, "lib", "accessibility.properties")).Last());
            AssertSkipped(log, notBin, "is not bin path");
            AssertSkipped(log, Path.Combine(noDll, "bin", "javaw.exe"), "not found java.dll");
            AssertSkipped(log, Path.Combine(noExt, "bin", "javaw.exe"), "not found ext path");
            foreach (var folder in untouched)
                Assert.Equal(folder.Value, Files(folder.Key));
        }

        [Fact]
        public void SecondRunWritesTheFileAnewAndKeepsTheFirstBackup()
        {
            var drive = Path.Combine(work, "c");
            var jdk = JavaTree(Path.Combine(drive, "jdk"), 0x8664);
            var lib = Path.Combine(jdk, "lib");
            File.WriteAllText(Path.Combine(lib, "accessibility.properties"), "assistive_technologies=org.example.Other\n");
            Run(drive);
            var firstBackup = File.ReadAllText(Path.Combine(lib, "accessibility.properties.backup"));
            var installed = File.ReadAllText(Path.Combine(lib, "accessibility.properties"));
            var commented = JavaTree(Path.Combine(drive, "commented"), 0x014C);
            File.WriteAllText(Path.Combine(commented, "lib", "accessibility.properties"), "#assistive_technologies=org.example.Other\n");

            var log = Run(drive);

            foreach (var home in new[] { jdk, commented })
                Assert.Equal(new[] { "#", "# Load the Java Access Bridge class into the JVM", "#", $"assistive_technologies={AccessBridge}" },
                    File.ReadAllLines(Path.Combine(home, "lib", "accessibility.properties")));
            Assert.Equal(firstBackup, File.ReadAllText(Path.Combine(lib, "accessibility.properties.backup")));
            var stamped = Assert.Single(Directory.GetFiles(lib, "accessibility.properties_*.backup"));
            Assert.Equal(installed, File.ReadAllText(stamped));
            Assert.Equal("#assistive_technologies=org.example.Other\n",
                File.ReadAllText(Path.Combine(commented, "lib", "accessibility.properties.backup")));
            AssertInstalled(commented, "32", log);
        }

        [Fact]
        public void DriveWithoutJavawIsLogged()
        {
            var drive = Directory.CreateDirectory(Path.Combine(work, "e")).FullName;

            Assert.Contains(": javaw not found", Run(drive));
        }

        static string JavaTree(string home, ushort machine, bool dll = true, bool ext = true)
        {
            Javaw(Path.Combine(home, "bin", "javaw.exe"), machine);
            if (dll)
                File.WriteAllText(Path.Combine(home, "bin", "java.dll"), "");
            Directory.CreateDirectory(Path.Combine(home, "lib", ext ? "ext" : ""));
            return home;
        }

        // "MZ", the PE header's offset at 0x3C, "PE\0\0", then the machine type
        static void Javaw(string path, ushort machine)
        {
            var bytes = new byte[0x46];
            bytes[0] = (byte)'M';
            bytes[1] = (byte)'Z';
            bytes[0x3C] = 0x40;
            bytes[0x40] = (byte)'P';
            bytes[0x41] = (byte)'E';
            BitConverter.GetBytes(machine).CopyTo(bytes, 0x44);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        static string[] Files(string folder) => Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f).ToArray();

        static void AssertInstalled(string home, string bits, string log)
        {
            foreach (var file in new[] { $"bin/JavaAccessBridge-{bits}.dll", $"bin/JAWTAccessBridge-{bits}.dll", $"lib/ext/access-bridge-{bits}.jar", "lib/ext/jaccess.jar" })
                Assert.Equal(File.ReadAllText(Path.Combine(ExeFolder, Path.GetFileName(file))), File.ReadAllText(Path.Combine(home, file)));
            var javaw = Regex.Escape(Path.Combine(home, "bin", "javaw.exe"));
            Assert.Matches($"START javaw: {javaw}\n.*: END javaw: {javaw}\n", log);
        }

        static void AssertSkipped(string log, string javaw, string reason)
        {
            Assert.Matches($"START javaw: {Regex.Escape(javaw)}\n.*: {reason}\n.*: END javaw: {Regex.Escape(javaw)}\n", log);
        }

        // starts InstallJava.exe with the given folders as the fixed drives, presses OK until it ends, returns its log
        string Run(params string[] drives)
        {
            var config = Path.Combine(work, "config");
            Directory.CreateDirectory(config);
            var start = new ProcessStartInfo(Path.Combine(Root, "stubs", "fixed-drives.sh"));
            foreach (var argument in drives.Append("--").Append("mono").Append(Path.Combine(ExeFolder, "InstallJava.exe")))
                start.ArgumentList.Add(argument);
            start.Environment["XDG_CONFIG_HOME"] = config;
            using (var program = Process.Start(start))
            {
                var deadline = DateTime.Now.AddMinutes(1);
                while (!program.WaitForExit(500))
                {
                    if (DateTime.Now > deadline)
                    {
                        program.Kill(true);
                        Assert.Fail("InstallJava did not end");
                    }
                    using (var press = Process.Start("xdotool", new[] { "search", "--name", "^InstallJava$", "windowfocus", "key", "Return" }))
                        press.WaitForExit();
                }
                Assert.Equal(0, program.ExitCode);
            }
            var logfile = Path.Combine(config, "InstallJava.log");
            var log = File.ReadAllText(logfile);
            File.Delete(logfile);
            return log;
        }

        static string FindRoot(string folder) =>
            File.Exists(Path.Combine(folder, "stubs", "fixed-drives.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder));
    }
}
