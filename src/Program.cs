/*
 * Replaces text in files named by a path or a '*' pattern, driven from the command line. Main
 * checks the arguments and flags, then passes the current directory to DoReplace. DoReplace walks
 * the folders, detects each file's encoding with GetEncoding, and rewrites the files whose text
 * contains the search string. Each rewritten file adds one to the shared totalCount, which Main
 * prints at the end, and WriteIn handles all colored console output.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace frep
{
    class Program
    {
        /// <summary>
        /// Counts rewritten files, not individual replacements: a file with three matches adds one.
        /// It is static, so every recursive DoReplace call adds to the same total.
        /// </summary>
        static int totalCount = 0;

        /// <summary>
        /// Picks a decoding from the file's first four bytes and falls back to Encoding.Default
        /// when no mark is recognized. DoReplace uses the same encoding to write the file back, so
        /// a marked file keeps its form.
        /// </summary>
        static Encoding GetEncoding(string filename)
        {
            // Determine byte order mark
            var bom = new byte[4];
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                file.Read(bom, 0, 4);
            }

            // Analyze the BOM
            if (bom[0] == 0x2b && bom[1] == 0x2f && bom[2] == 0x76) return Encoding.UTF7;
            if (bom[0] == 0xef && bom[1] == 0xbb && bom[2] == 0xbf) return Encoding.UTF8;
            if (bom[0] == 0xff && bom[1] == 0xfe)                   return Encoding.Unicode; //UTF-16LE
            if (bom[0] == 0xfe && bom[1] == 0xff)                   return Encoding.BigEndianUnicode; //UTF-16BE
            if (bom[0] == 0 && bom[1] == 0 && bom[2] == 0xfe && bom[3] == 0xff) return new UTF32Encoding(true, true); //UTF-32BE
            return Encoding.Default;
        }

        /// <summary>
        /// Arguments come in color-then-value pairs: (Yellow, "-r ", Gray, "text") prints two
        /// segments in two colors on one line. The previous color is restored after the newline, so
        /// later plain Console output is unaffected.
        /// </summary>
        static void WriteIn(params object[] colors_and_text)
        {
            var prev_color = Console.ForegroundColor;
            for (var i = 0; i < colors_and_text.Length; i += 2)
            {
                Console.ForegroundColor = (ConsoleColor)colors_and_text[i];
                Console.Write(colors_and_text[i + 1].ToString());
            }
            Console.WriteLine();
            Console.ForegroundColor = prev_color;
        }

        static void Help()
        {
            var ea = Assembly.GetExecutingAssembly();
            WriteIn(ConsoleColor.Yellow, $"{ea.GetName().Name} - Allanor File Text Replace utility V{ea.GetName().Version.Major}.{ea.GetName().Version.Minor}");
            WriteIn(ConsoleColor.Gray, "Usage:   frep <filename-or-wildcard> <searchfor> <replacewith> [-r] [-l]");
            WriteIn(ConsoleColor.Gray, "Example: frep *.csproj \"<Version>1.0</Version>\" \"<Version>1.1</Version>\" -r");
            WriteIn(ConsoleColor.Yellow, "-r ", ConsoleColor.Gray, "will search recursively all folders.");
            WriteIn(ConsoleColor.Yellow, "-l ", ConsoleColor.Gray, "Line mode. If a line contains <searchfor> the entire line is replaced with <replacewith>.");
        }

        static void Main(string[] args)
        {
            try
            {
                // Three positional arguments are required, and at most two more may follow as
                // flags.
                if ((args.Length < 3) || (args.Length > 5))
                {
                    Help();
                    return;
                }
                var wildcard = args[0];
                var searchfor = args[1];
                var replacewith = args[2];
                bool recursive = false;
                bool linemode = false;

                if (args.Length >= 4)
                {
                    // Each flag may sit in either of the last two positions, so "-l -r" and "-r
                    // -l" both turn on both modes.
                    if (((args[3] == "-r") || ((args.Length == 5) && (args[4] == "-r"))))
                        recursive = true;
                    if (((args[3] == "-l") || ((args.Length == 5) && (args[4] == "-l"))))
                        linemode = true;
                    // When a fourth argument is present, at least one trailing argument must be a
                    // recognized flag; otherwise usage is shown.
                    if (!linemode && !recursive)
                    {
                        Help();
                        return;
                    }
                }

                // && binds tighter than ||, so the run stops if the first argument is neither an
                // existing file nor a '*' pattern, or if either string is empty. This means an
                // empty replacement cannot be used to delete text.
                if (!File.Exists(wildcard) && !wildcard.Contains("*") || searchfor == "" || replacewith == "")
                {
                    Help();
                    return;
                }

                if (linemode)
                {
                    WriteIn(ConsoleColor.Yellow, "Line mode activated.");
                }

                DoReplace(Directory.GetCurrentDirectory(), wildcard, searchfor, replacewith, recursive, linemode);

                WriteIn(ConsoleColor.Gray, "frep finished. ", ConsoleColor.Yellow, $"{totalCount}", ConsoleColor.Gray, " total occurrence(s) replaced.");
            }
            catch (Exception ex)
            {
                // Argument and directory errors end up here; errors in single files are caught
                // inside DoReplace instead.
                WriteIn(ConsoleColor.Red, ex.Message);
                Help();
            }
        }

        /// <summary>
        /// Handles one folder, reading each matching file whole, changing it in memory and writing
        /// it back. A name without '*' is taken as a single path and used as given.
        /// </summary>
        static void DoReplace(string path, string wildcard, string searchfor, string replacewith, bool recursive, bool linemode)
        {
            // Subfolders are handled before this folder's own files. A name without '*' is read
            // against the current directory alone, so it takes in no subfolders.
            if (recursive && wildcard.Contains("*"))
            {
                foreach (var d in Directory.GetDirectories(path))
                {
                    DoReplace(d, wildcard, searchfor, replacewith, recursive, linemode);
                }
            }

            string[] files;
            if (wildcard.Contains("*"))
                files = Directory.GetFiles(path, wildcard);
            else
                files = new[] { wildcard };

            // A folder with no matching files prints nothing and returns.
            if (files == null || files.Length == 0)
                return;

            // The count covers only the folder at path; each subfolder visited by the recursion
            // prints its own line.
            Console.WriteLine($"{files.Length} file(s) match {wildcard} in \"{path}\"...");

            foreach (var f in files)
            {
                // Catching errors per file lets one unreadable or locked file fail without
                // stopping the rest of the batch.
                try
                {
                    var encoding = GetEncoding(f);
                    if (linemode)
                    {
                        bool found = false;
                        var allLines = File.ReadAllLines(f, encoding);
                        for (var l = 0; l < allLines.Length; l++)
                        {
                            if (allLines[l].Contains(searchfor))
                            {
                                found = true;
                                // The whole line is swapped: with searchfor "Version", the line "
                                // <Version>1.0</Version>" becomes exactly replacewith, losing its
                                // indentation.
                                allLines[l] = replacewith;
                            }
                        }
                        // Only a file with a matching line is rewritten, with the detected encoding.
                        if (found)
                        {
                            // WriteAllLines ends each line with the system newline, so the file's
                            // line endings may differ from the original.
                            File.WriteAllLines(f, allLines, encoding);
                            totalCount++;
                        }
                    }
                    else
                    {
                        var allText = File.ReadAllText(f, encoding);
                        // This decides whether the file counts and is rewritten. Replace handles every
                        // occurrence in the file.
                        if (allText.Contains(searchfor))
                        {
                            WriteIn(ConsoleColor.Yellow, $"Found \"{searchfor}\" in \"{Path.GetFileName(f)}\".");
                            totalCount++;
                            File.WriteAllText(f, allText.Replace(searchfor, replacewith), encoding);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteIn(ConsoleColor.Red, ex.Message);
                }
            }

        }
    }
}
