/*
 * Tests drive frep end to end: each one makes a fresh temp folder, writes input files there, runs
 * frep.dll through the dotnet host with that folder as working directory, and then checks the
 * captured standard output and the files left on disk. NewFolder and Run are the shared helpers,
 * and because every folder name is unique, tests never see each other's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace frep.Tests
{
    // Each test runs the built frep.dll as its users do, in a fresh folder as working directory.
    public class ProgramTests
    {
        static string NewFolder()
        {
            // The "N" GUID format gives 32 hex digits without hyphens, so every call yields a new
            // folder under the temp path.
            var dir = Path.Combine(Path.GetTempPath(), "frep-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string Run(string dir, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            // frep.dll is expected beside the test assembly; ArgumentList passes each argument on
            // its own, so an empty string or "old new" reaches the tool intact.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "frep.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe;
            // only stdout is redirected, so anything on stderr is not seen here.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void BadArgumentsShowUsageAndLeaveFilesAlone()
        {
            var dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old");

            // With no arguments at all the tool prints its banner.
            Assert.Contains("frep - Allanor File Text Replace utility V1.0", Run(dir));
            // The three bad cases are an empty search text, the unknown flag -x, and a plain name
            // for a file that does not exist; each must print usage.
            foreach (var args in new[] { new[] { "a.txt", "", "new" }, new[] { "a.txt", "old", "new", "-x" }, new[] { "b.txt", "old", "new" } })
                Assert.Contains("Usage:   frep", Run(dir, args));
            // None of the runs above may change a.txt.
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "a.txt")));
        }

        [Fact]
        public void NamedFileHasEveryOccurrenceReplacedAndCountsOnce()
        {
            var dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old, old and old");

            var output = Run(dir, "a.txt", "old", "new");

            Assert.Equal("new, new and new", File.ReadAllText(Path.Combine(dir, "a.txt")));
            Assert.Contains("Found \"old\" in \"a.txt\".", output);
            // The total counts files, not occurrences: three replacements in one file still report
            // 1 total.
            Assert.Contains("frep finished. 1 total", output);
        }

        [Fact]
        public void WildcardReplacesMatchingFilesEachInItsOwnEncoding()
        {
            var dir = NewFolder();
            // The cases are UTF-8 with BOM, UTF-16 little-endian with BOM, UTF-8 without BOM, and
            // UTF-32 big-endian with BOM; a.md must not match *.txt.
            var encodings = new Encoding[] { Encoding.UTF8, Encoding.Unicode, new UTF8Encoding(false), new UTF32Encoding(true, true) };
            for (var i = 0; i < encodings.Length; i++)
                File.WriteAllText(Path.Combine(dir, $"{i}.txt"), "old text", encodings[i]);
            File.WriteAllText(Path.Combine(dir, "a.md"), "old text");

            Assert.Contains("frep finished. 4 total", Run(dir, "*.txt", "old", "new"));

            for (var i = 0; i < encodings.Length; i++)
                Assert.Equal(encodings[i].GetPreamble().Concat(encodings[i].GetBytes("new text")), File.ReadAllBytes(Path.Combine(dir, $"{i}.txt")));
            Assert.Equal("old text", File.ReadAllText(Path.Combine(dir, "a.md")));
        }

        [Fact]
        public void RecursiveFlagTakesInSubfolders()
        {
            var dir = NewFolder();
            var inner = Path.Combine(dir, "sub", "a.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(inner));
            File.WriteAllText(inner, "old");

            // Without -r the wildcard only looks in the working folder, so the file in sub is left
            // as it was.
            Run(dir, "*.txt", "old", "new");
            Assert.Equal("old", File.ReadAllText(inner));
            Run(dir, "*.txt", "old", "new", "-r");
            Assert.Equal("new", File.ReadAllText(inner));

            // A name without '*' is read against the current folder and replaced there once.
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old");
            // The new text still contains "old", yet the result is "old new" and not a longer
            // string, so each occurrence is replaced once.
            Assert.Contains("frep finished. 1 total", Run(dir, "a.txt", "old", "old new", "-r"));
            Assert.Equal("old new", File.ReadAllText(Path.Combine(dir, "a.txt")));
        }

        [Fact]
        public void LineModeReplacesWholeLinesThatContainTheText()
        {
            var dir = NewFolder();
            File.WriteAllLines(Path.Combine(dir, "a.txt"), new[] { "an old line", "kept", "old" });
            File.WriteAllText(Path.Combine(dir, "b.txt"), "kept");

            var output = Run(dir, "*.txt", "old", "new", "-l");

            Assert.Contains("Line mode activated.", output);
            // b.txt has no match, so only a.txt is counted.
            Assert.Contains("frep finished. 1 total", output);
            // Each line containing "old" becomes exactly "new", whatever else was on it.
            Assert.Equal(new[] { "new", "kept", "new" }, File.ReadAllLines(Path.Combine(dir, "a.txt")));
        }

        [Fact]
        public void FailingFileIsReportedAndTheOthersAreStillReplaced()
        {
            var dir = NewFolder();
            // A link to a missing target is listed by *.txt but fails when read, and the tool
            // reports that failure on stdout while still processing a.txt.
            File.CreateSymbolicLink(Path.Combine(dir, "broken.txt"), Path.Combine(dir, "missing"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old");

            Assert.Contains("Could not find file", Run(dir, "*.txt", "old", "new"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "a.txt")));
        }
    }
}
