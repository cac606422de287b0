/*
 * Checks NitroClass against small NARCs built by Narc.Make from the shared tree FNTB and three
 * files of 4, 3 and 7 bytes, whose data sit at offsets 0, 4 and 7 to 14 of the file image. Each
 * test loads a file from disk, and the replace tests load it again afterwards so the assertions
 * read what was written to disk, not in-memory state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace NitroExplorer.Tests
{
    public class NitroClassTests
    {
        static string Extract(NitroClass Nitro, UInt16 FileID)
        {
            return Encoding.ASCII.GetString(Nitro.ExtractFile(FileID));
        }

        [Fact]
        public void LoadROMRejectsBrokenNarcs()
        {
            NitroClass Nitro = new NitroClass();
            string Good = Narc.Make(Narc.TreeFntb, "AAAA", "bee", "hello c");
            Nitro.LoadROM(Good);

            string NotANarc = Narc.TempPath();
            File.WriteAllText(NotANarc, "Hello, world");
            Assert.Contains("Not a NARC", Assert.Throws<Exception>(() => Nitro.LoadROM(NotANarc)).Message);
            // A failed load leaves the previously loaded path in ROMFilename.
            Assert.Equal(Good, Nitro.ROMFilename);

            string Short = Narc.TempPath();
            // Dropping the last byte leaves the header and GMIF sizes claiming one byte more than
            // the file holds.
            File.WriteAllBytes(Short, File.ReadAllBytes(Good)[..^1]);
            Assert.Contains("past the end", Assert.Throws<Exception>(() => Nitro.LoadROM(Short)).Message);

            // The root lists itself as a subfolder.
            string Looped = Narc.Make("\u0008\0\0\0\0\0\u0001\0\u0084Root\0\u00F0\0");
            Assert.Contains("more than once", Assert.Throws<Exception>(() => Nitro.LoadROM(Looped)).Message);

            // File 0's end field, at 0x20, is pointed past the FIMG block.
            string Outside = Narc.Make(Narc.TreeFntb, "AAAA", "bee", "hello c");
            byte[] Bytes = File.ReadAllBytes(Outside);
            // The 16-byte header and the 12 bytes of BTAF magic, size and count put entry 0's
            // start at 0x1C and its end at 0x20, so the end becomes 255 against only 14 data
            // bytes.
            Bytes[0x20] = 0xFF;
            File.WriteAllBytes(Outside, Bytes);
            Assert.Contains("outside the file image", Assert.Throws<Exception>(() => Nitro.LoadROM(Outside)).Message);
        }

        [Fact]
        public void FirstFntbDwordOfFourTurnsFileNamesOff()
        {
            NitroClass Nitro = new NitroClass();
            Nitro.LoadROM(Narc.Make("\u0004\0\0\0\0\0\u0001\0", "AAAA"));
            Assert.False(Nitro.UseFileNames);
            // Reloading the same object with a named tree sets the flag back, so it is worked out
            // again on every load.
            Nitro.LoadROM(Narc.Make(Narc.TreeFntb, "AAAA", "bee", "hello c"));
            Assert.True(Nitro.UseFileNames);
        }

        [Fact]
        public void LargerReplacementMovesTheFilesBehindIt()
        {
            string NarcPath = Narc.Make(Narc.TreeFntb, "AAAA", "bee", "hello c");
            NitroClass Nitro = new NitroClass();
            Nitro.LoadROM(NarcPath);
            uint OldFIMGSize = Nitro.FIMGSize;
            long OldLength = new FileInfo(NarcPath).Length;

            // 25 bytes replace 4, so everything after file 0 grows by 21.
            Nitro.ReplaceFile(0, Encoding.ASCII.GetBytes(new string('Z', 25)));

            Nitro.LoadROM(NarcPath);
            Assert.Equal(new string('Z', 25), Extract(Nitro, 0));
            Assert.Equal("bee", Extract(Nitro, 1));
            Assert.Equal("hello c", Extract(Nitro, 2));
            Assert.Equal(OldFIMGSize + 21, Nitro.FIMGSize);
            byte[] Bytes = File.ReadAllBytes(NarcPath);
            Assert.Equal(OldLength + 21, BitConverter.ToUInt32(Bytes, 8));
            // The header's total size at offset 8 must match the real file length after the
            // growth.
            Assert.Equal(Bytes.Length, (long)BitConverter.ToUInt32(Bytes, 8));
        }

        [Fact]
        public void SmallerReplacementFillsTheFreedBytes()
        {
            string NarcPath = Narc.Make(Narc.TreeFntb, "AAAA", "bee", "hello c");
            NitroClass Nitro = new NitroClass();
            Nitro.LoadROM(NarcPath);
            long OldLength = new FileInfo(NarcPath).Length;

            Nitro.ReplaceFile(1, Encoding.ASCII.GetBytes("b"));

            Nitro.LoadROM(NarcPath);
            Assert.Equal("b", Extract(Nitro, 1));
            Assert.Equal("hello c", Extract(Nitro, 2));
            // File 2 stays at offset 7 instead of moving down to 5.
            Assert.Equal(7u, Nitro.FileOffsets[2]);
            byte[] Bytes = File.ReadAllBytes(NarcPath);
            // Offsets count from FIMGOffset: file 1 now holds only byte 4, leaving bytes 5 and 6
            // filled with 0xFF.
            Assert.Equal(new byte[] { 0xFF, 0xFF }, Bytes.Skip((int)Nitro.FIMGOffset + 5).Take(2));
            Assert.Equal(OldLength, Bytes.Length);
        }
    }
}
