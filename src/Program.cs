/*
 * Main checks the arguments and hooks console printers to the archive loader's three events. It
 * then loads the archive named first and, with four arguments, extracts one file to disk or
 * replaces one from disk. Any exception ends the run with exit code 1.
 */
using System;
using System.IO;

namespace NitroExplorer
{
    class Program
    {
        /// <summary>
        /// Lists a NARC, then extracts or replaces one file if asked to
        /// </summary>
        public static int Main(string[] Args)
        {
            // Valid forms are one argument, or four with "extract" or "replace" second; two or
            // three arguments, or an unknown verb, print usage.
            if (Args.Length != 1 && !(Args.Length == 4 && (Args[1] == "extract" || Args[1] == "replace")))
            {
                Console.Error.WriteLine("Usage: NitroExplorer FILE.narc [extract ID OUT | replace ID IN]");
                return 1;
            }

            NitroClass Nitro = new NitroClass();
            // Folder IDs are shown in hex, file IDs in decimal, as ExtractFile and ReplaceFile take them.
            Nitro.DirReady += (DirID, ParentID, DirName, IsRoot) => Console.WriteLine(DirID.ToString("X") + " " + ParentID.ToString("X") + " " + DirName);
            Nitro.FileReady += (FileID, ParentID, FileName) => Console.WriteLine(FileID + " " + ParentID.ToString("X") + " " + FileName);
            Nitro.ROMIsReady += (TimeTakenMS) => Console.WriteLine(TimeTakenMS + " ms");
            try
            {
                Nitro.LoadROM(Args[0]);
                if (Args.Length == 4 && Args[1] == "extract")
                {
                    // The ID is parsed as decimal, so "1A", or any value above 65535, throws and
                    // is reported below.
                    File.WriteAllBytes(Args[3], Nitro.ExtractFile(UInt16.Parse(Args[2])));
                }
                else if (Args.Length == 4)
                {
                    Nitro.ReplaceFile(UInt16.Parse(Args[2]), File.ReadAllBytes(Args[3]));
                }
            }
            catch (Exception Ex)
            {
                Console.Error.WriteLine(Ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
