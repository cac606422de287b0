using System;
using System.IO;
using System.Linq;
using System.Text;

namespace NitroExplorer.Tests
{
    static class Narc
    {
        // Two folders of 8 bytes each, then the entries. Root (entries at 16, first file 0, 2 folders)
        // lists a.bin, the folder sub (F001) and b.txt; sub (entries at 35, first file 2, parent F000)
        // lists c.txt. Each char stands for one byte.
        public const string TreeFntb = "\u0010\0\0\0\0\0\u0002\0\u0023\0\0\0\u0002\0\0\u00F0"
            + "\u0005a.bin\u0083sub\u0001\u00F0\u0005b.txt\0"
            + "\u0005c.txt\0";

        /// <summary>
        /// Writes a NARC with the given FNTB data and files to a temporary folder, and returns its path
        /// </summary>
        public static string Make(string Fntb, params string[] Files)
        {
            MemoryStream Stream = new MemoryStream();
            BinaryWriter Writer = new BinaryWriter(Stream);
            int DataSize = Files.Sum(F => F.Length);
            Writer.Write(Encoding.ASCII.GetBytes("NARC"));
            Writer.Write((UInt16)0xFFFE);
            Writer.Write((UInt16)0x0100);
            Writer.Write((UInt32)(0x10 + 12 + 8 * Files.Length + 8 + Fntb.Length + 8 + DataSize));
            Writer.Write((UInt16)0x10);
            Writer.Write((UInt16)3);

            Writer.Write(Encoding.ASCII.GetBytes("BTAF"));
            Writer.Write((UInt32)(12 + 8 * Files.Length));
            Writer.Write((UInt32)Files.Length);
            UInt32 Start = 0;
            foreach (string F in Files)
            {
                Writer.Write(Start);
                Start += (UInt32)F.Length;
                Writer.Write(Start);
            }

            Writer.Write(Encoding.ASCII.GetBytes("BTNF"));
            Writer.Write((UInt32)(8 + Fntb.Length));
            Writer.Write(Encoding.Latin1.GetBytes(Fntb));

            Writer.Write(Encoding.ASCII.GetBytes("GMIF"));
            Writer.Write((UInt32)(8 + DataSize));
            Writer.Write(Encoding.Latin1.GetBytes(string.Concat(Files)));

            string FilePath = TempPath();
            File.WriteAllBytes(FilePath, Stream.ToArray());
            return FilePath;
        }

        public static string TempPath()
        {
            string Folder = Path.Combine(Path.GetTempPath(), "NitroExplorer.Tests");
            Directory.CreateDirectory(Folder);
            return Path.Combine(Folder, Guid.NewGuid().ToString("N"));
        }
    }
}
