/*
 * Runs Program.Main in-process on NARCs built by Narc.Make and captures the console, checking the
 * listing, extract and replace commands, and exit codes of 0 on success and 1 on bad arguments or
 * failed loads.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace NitroExplorer.Tests
{
    // Every test of Program.Main is in this one class, since they redirect Console.
    public class ProgramTests
    {
        /// <summary>
        /// Swaps in string writers and restores the real console in finally, so a throwing Main
        /// still leaves Console usable for later tests and both outputs assigned.
        /// </summary>
        static int Run(out string Output, out string Errors, params string[] Args)
        {
            TextWriter OldOut = Console.Out, OldError = Console.Error;
            StringWriter Out = new StringWriter(), Error = new StringWriter();
            Console.SetOut(Out);
            Console.SetError(Error);
            try
            {
                return Program.Main(Args);
            }
            finally
            {
                Console.SetOut(OldOut);
                Console.SetError(OldError);
                Output = Out.ToString();
                Errors = Error.ToString();
            }
        }

        [Fact]
        public void ListsFoldersAndFilesWithTheirOwnIDs()
        {
            string NarcPath = Narc.Make(Narc.TreeFntb, "AAAA", "bee", "hello c");

            Assert.Equal(0, Run(out string Output, out _, NarcPath));

            string[] Lines = Output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // Each line is ID, parent folder and name; c.txt is listed inside sub before b.txt yet
            // keeps ID 2, because IDs come from each folder's first-file field, not from listing
            // order.
            Assert.Equal(new[] { "F000 0 Root", "0 F000 a.bin", "F001 F000 sub", "2 F001 c.txt", "1 F000 b.txt" }, Lines[..5]);
            // The last line is the run time.
            Assert.Matches("^[0-9]+ ms$", Lines[5]);
            Assert.Equal(6, Lines.Length);
        }

        [Fact]
        public void ExtractWritesTheFile()
        {
            string NarcPath = Narc.Make(Narc.TreeFntb, "AAAA", "bee", "hello c");
            string Out = Narc.TempPath();

            Assert.Equal(0, Run(out _, out _, NarcPath, "extract", "1", Out));

            Assert.Equal("bee", File.ReadAllText(Out));
        }

        [Fact]
        public void ReplaceWritesTheNewFile()
        {
            string NarcPath = Narc.Make(Narc.TreeFntb, "AAAA", "bee", "hello c");
            string In = Narc.TempPath();
            File.WriteAllText(In, "a new c");

            // "a new c" has the same 7 bytes as "hello c", and a fresh NitroClass reads the result
            // back from disk.
            Assert.Equal(0, Run(out _, out _, NarcPath, "replace", "2", In));

            NitroClass Nitro = new NitroClass();
            Nitro.LoadROM(NarcPath);
            Assert.Equal("a new c", Encoding.ASCII.GetString(Nitro.ExtractFile(2)));
        }

        [Fact]
        public void BadArgumentsAndFailedCommandsExitWithOne()
        {
            string NotANarc = Narc.TempPath();
            File.WriteAllText(NotANarc, "Hello, world");

            // An unknown command gives usage text on standard error.
            Assert.Equal(1, Run(out _, out string Usage, NotANarc, "delete", "1", "x"));
            Assert.StartsWith("Usage:", Usage);
            Assert.Equal(1, Run(out _, out string Errors, NotANarc));
            Assert.Equal("Not a NARC file, or something. Yay." + Environment.NewLine, Errors);
        }
    }
}
