/*
 * Reads an archive whose first six bytes match a fixed signature and indexes it, extracts a single
 * file's bytes, or overwrites a file in place. LoadROM walks three chained blocks: FATB (start and
 * end offsets of each file), FNTB (the directory tree and names) and FIMG (file data). It raises
 * DirReady and FileReady for each node as it goes and fills the lookup dictionaries. ExtractFile
 * and ReplaceFile depend on the offsets and dictionaries from an earlier LoadROM, and they reopen
 * the file by ROMFilename. The shared field rfs is the stream that the private helpers read and
 * write.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace NitroExplorer
{
    class NitroClass
    {
        public string ROMFilename;
        /// <summary>
        /// After LoadROM, each block offset points past that block's 8-byte header, while each Size
        /// still includes that header.
        /// </summary>
        public uint FATBOffset, FATBSize, FNTBOffset, FNTBSize, FIMGOffset, FIMGSize;
        /// <summary>
        /// Keyed by bare file name, so when two folders hold files with the same name, the one
        /// loaded last wins.
        /// </summary>
        public Dictionary<string, UInt16> FileIDs;
        public Dictionary<UInt16, string> FileNames;
        /// <summary>
        /// Start offsets relative to the first data byte of FIMG, not to the start of the file.
        /// </summary>
        public Dictionary<UInt16, UInt32> FileOffsets;
        public Dictionary<UInt16, UInt32> FileSizes;
        public UInt16 FileCount;
        public bool UseFileNames;
        /// <summary>
        /// Opened by each public method and disposed at its end, so it is only valid during those
        /// calls.
        /// </summary>
        FileStream rfs;
        Stopwatch TimeThis;
        /// <summary>
        /// Masked directory indices already visited in the current load; revisiting one throws
        /// rather than recursing forever.
        /// </summary>
        HashSet<UInt16> LoadedDirs;

        public event ROMIsReadyD ROMIsReady;
        public delegate void ROMIsReadyD(long TimeTakenMS);

        public event DirReadyD DirReady;
        /// <summary>
        /// IsRoot is true only for the single root event, which reports ID 0xF000 and parent 0.
        /// </summary>
        public delegate void DirReadyD(int DirID, int ParentID, string DirName, bool IsRoot);


        public event FileReadyD FileReady;
        public delegate void FileReadyD(int FileID, int ParentID, string FileName);



        /// <summary>
        /// Load a ROM, and get all the info from it
        /// </summary>
        public void LoadROM(string FileName)
        {
            TimeThis = new Stopwatch();
            TimeThis.Start();
            // Opened with FileShare.Read so other readers can still open the file while the index
            // is built.
            rfs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            byte[] NarcCheck = new byte[6];
            byte[] CorrectNarcBytes = { 0x4E, 0x41, 0x52, 0x43, 0xFE, 0xFF };
            rfs.Read(NarcCheck, 0, 6);
            bool NotANarcYo = false;
            for (int a = 0; a < 6; a++)
            {
                if (NarcCheck[a] != CorrectNarcBytes[a]) { NotANarcYo = true; }
            }
            if (NotANarcYo == true)
            {
                rfs.Dispose();
                throw new Exception("Not a NARC file, or something. Yay.");
            }

            ROMFilename = FileName;
            FATBOffset = 0x10;
            // Each block keeps its size 4 bytes past its start, and the next block begins right
            // after it; for example, FATBSize 0x20 puts FNTB at 0x30.
            rfs.Seek(FATBOffset + 4, SeekOrigin.Begin);
            FATBSize = ReadUInt(rfs);

            FNTBOffset = FATBOffset + FATBSize;
            rfs.Seek(FNTBOffset + 4, SeekOrigin.Begin);
            FNTBSize = ReadUInt(rfs);

            FIMGOffset = FNTBOffset + FNTBSize;
            rfs.Seek(FIMGOffset + 4, SeekOrigin.Begin);
            FIMGSize = ReadUInt(rfs);

            // The cast to long keeps the sum of these uints from wrapping and slipping past this
            // check.
            if ((long)FATBOffset + FATBSize + FNTBSize + FIMGSize > rfs.Length)
            {
                rfs.Dispose();
                throw new Exception("The NARC blocks run past the end of the file.");
            }


            // Skip each block's 8-byte header so the offsets point at block data; for example,
            // FATB data then starts at 0x18.
            FATBOffset += 8;
            FNTBOffset += 8;
            FIMGOffset += 8;

            //Clear all the data
            if (FileIDs == null)
            {
                FileIDs = new Dictionary<string, UInt16>();
                FileNames = new Dictionary<UInt16, string>();
                FileOffsets = new Dictionary<UInt16, UInt32>();
                FileSizes = new Dictionary<UInt16, UInt32>();
            }
            // Clearing the dictionaries again means a second LoadROM does not keep entries from
            // the previous archive.
            FileIDs.Clear();
            FileNames.Clear();
            FileOffsets.Clear();
            FileSizes.Clear();

            rfs.Seek(FATBOffset, SeekOrigin.Begin);
            // The first uint of FATB data is the entry count, truncated to 16 bits.
            FileCount = (UInt16)ReadUInt(rfs);

            //Get the offset from the start of the FNTB
            rfs.Seek(FNTBOffset, SeekOrigin.Begin);
            // The first uint of the directory table is the root's entries offset; a value of 4
            // switches UseFileNames off.
            uint FoundOffset = ReadUInt(rfs);
            if (FoundOffset == 4)
            {
                UseFileNames = false;
            }
            else
            {
                UseFileNames = true;
            }

            LoadedDirs = new HashSet<UInt16>();
            try
            {
                // The stream is disposed even when a directory or file check throws, and
                // ROMIsReady fires only on success.
                LoadDir("Root", 0xF000, 0);
            }
            finally
            {
                rfs.Dispose();
            }
            TimeThis.Stop();
            if (ROMIsReady != null) { ROMIsReady(TimeThis.ElapsedMilliseconds); }
        }


        /// <summary>
        /// Load a directory and everything in it
        /// </summary>
        void LoadDir(string DirName, UInt16 DirID, UInt16 Parent)
        {
            /////////// This function contains hacks to make it work, so don't touch it yadamean
            long tmp = rfs.Position; // store the current position

            // The top four bits of the ID are masked off, so 0xF003 and 0x0003 count as the same
            // directory.
            if (!LoadedDirs.Add((UInt16)(DirID & 0xFFF)))
            {
                throw new Exception("Directory " + DirID + " is listed more than once in the NARC file.");
            }

            // Each directory table entry is 8 bytes (entries offset, first file ID, parent ID);
            // for example, ID 0xF003 reads at FNTBOffset + 24.
            rfs.Seek(FNTBOffset + 8 * (DirID & 0xFFF), SeekOrigin.Begin);
            UInt32 EntriesOffset = ReadUInt(rfs);  //Offset from the start of FNTB to the start of this directory's Entries
            UInt16 FileID = ReadUShort(rfs); //ID of the first file in this directory
            UInt16 ParentBaseID = ReadUShort(rfs); //Gets the ID of the parent directory
            // Only the top-level call passes Parent 0, so the root is announced with fixed values
            // whatever name or ID it was given.
            if (Parent == 0)
            {
                if (DirReady != null) { DirReady(0xF000, 0, "Root", true); }
            }
            else
            {
                if (DirReady != null) { DirReady(DirID, Parent, DirName, false); }
            }


            rfs.Seek(FNTBOffset + EntriesOffset, SeekOrigin.Begin); //Jump to the start of the Entries

            while(true)
            {
                //Directory Entry Type Length
                int EntryByte = rfs.ReadByte();
                // A read past the end of the stream also ends the list, so truncated data cannot
                // loop forever.
                if (EntryByte < 0) { break; }
                byte Entry = (byte)EntryByte;

                //Bit 7 is IsFolder, Bit 0-6 is the Length of the filename, used so we know whether to go to another dir or file, and how long to read
                byte NameLength = (byte)(Entry & 0x7F);

                //If the length of the filename is 0, it means we've reached the end of this directory's entries
                if (NameLength == 0) { break; }

                string FilenameToUse = ReadString(rfs, NameLength);

                // Bit 7 set marks a subfolder, whose name is followed by its 2-byte directory ID.
                if (Entry > 0x7F)
                {
                    UInt16 DirToGo = ReadUShort(rfs);
                    // The recursion restores the stream position on return, so this loop resumes
                    // at the next entry.
                    LoadDir(FilenameToUse, DirToGo, DirID);
                }
                else
                {
                    LoadFile(FilenameToUse, FileID, DirID);
                    // Files in one directory take consecutive IDs starting from the directory's
                    // first file ID.
                    FileID += 1;
                }
            }
            // Returning the stream to where the caller was is what lets the caller's entry loop
            // continue.
            rfs.Seek(tmp, SeekOrigin.Begin);
        }


        void LoadFile(string FileName, UInt16 FileID, UInt16 Parent)
        {
            long tmp = rfs.Position; //Save the current place as it goes all wonky here

            // Entries start after the 4-byte count, 8 bytes each; for example, file 2 sits at
            // FATBOffset + 20.
            rfs.Seek(FATBOffset + 4 + (FileID * 8), SeekOrigin.Begin);

            UInt32 ROMOffset = ReadUInt(rfs);
            UInt32 ROMOffsetEnd = ReadUInt(rfs);

            // The end must not precede the start or exceed FIMGSize, which counts the block's
            // 8-byte header.
            if (ROMOffsetEnd < ROMOffset || ROMOffsetEnd > FIMGSize)
            {
                throw new Exception("File " + FileID + " lies outside the file image block.");
            }

            // Fires before the dictionaries are filled, so a handler cannot look up this file yet.
            if (FileReady != null) { FileReady(FileID, Parent, FileName); }

            FileIDs[FileName] = FileID;
            FileNames[FileID] = FileName;
            FileOffsets[FileID] = ROMOffset;
            FileSizes[FileID] = ROMOffsetEnd - ROMOffset;

            rfs.Seek(tmp, SeekOrigin.Begin);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an ID that the last LoadROM did not index.
        /// </summary>
        public byte[] ExtractFile(UInt16 FileID)
        {
            rfs = new FileStream(ROMFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                rfs.Seek(FIMGOffset + FileOffsets[FileID], SeekOrigin.Begin);
                byte[] WriteMe = new byte[FileSizes[FileID]];
                rfs.Read(WriteMe, 0, (int)FileSizes[FileID]);
                return WriteMe;
            }
            finally
            {
                rfs.Dispose();
            }
        }

        public void ReplaceFile(UInt16 FileID, byte[] NewFile)
        {
            // FileShare.None keeps other processes out while offsets and data are rewritten.
            rfs = new FileStream(ROMFilename, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            try
            {
                uint FileOffset = FileOffsets[FileID];
                int SizeDif = NewFile.Length - (int)FileSizes[FileID];
            
                // Growth shifts every file that starts after this one by SizeDif, in both the FAT
                // and FileOffsets.
                if (SizeDif > 0) //old file is smaller than the new file, so we need to move all the files after this.
                {
                    uint SignedCheat = (uint)SizeDif;
                    foreach (UInt16 ID in FileNames.Keys)
                    {
                        UInt32 OldOffset = FileOffsets[ID];
                        if (OldOffset > FileOffset)
                        {
                            OldOffset += SignedCheat;

                            FileOffsets[ID] = OldOffset;
                            rfs.Seek(FATBOffset + 4 + (ID * 8), SeekOrigin.Begin);
                            WriteUInt(rfs, OldOffset);

                            // The end offset follows the start in the same entry; after reading
                            // it, step back 4 bytes to overwrite it.
                            uint FileEnd = ReadUInt(rfs) + SignedCheat;
                            rfs.Seek(-4, SeekOrigin.Current);
                            WriteUInt(rfs, FileEnd);
                        }
                    }

                    rfs.Seek(FileOffset + FIMGOffset, SeekOrigin.Begin);
                    // FIMGSize minus its 8-byte header, minus this file's offset, gives the bytes
                    // from this file's start to the block end.
                    byte[] DataToMove = new byte[FIMGSize - 8 - FileOffset];
                    // The whole span is read into memory before writing, so the overlapping shift
                    // does not overwrite unread data.
                    rfs.Read(DataToMove, 0, DataToMove.Length);
                    rfs.Seek(FileOffset + SignedCheat + FIMGOffset, SeekOrigin.Begin);
                    rfs.Write(DataToMove, 0, DataToMove.Length);

                    FIMGSize += (uint)SizeDif;
                    // FIMGOffset - 4 is the size field of the FIMG header.
                    rfs.Seek(FIMGOffset - 4, SeekOrigin.Begin);
                    WriteUInt(rfs, FIMGSize);

                    // The uint at offset 8 is grown by the same amount as the data block.
                    rfs.Seek(8, SeekOrigin.Begin);
                    uint BlockEnd = ReadUInt(rfs);
                    BlockEnd += (uint)SizeDif;
                    rfs.Seek(8, SeekOrigin.Begin);
                    WriteUInt(rfs, BlockEnd);
                }
                rfs.Seek(FileOffset + FIMGOffset, SeekOrigin.Begin);
                rfs.Write(NewFile, 0, NewFile.Length);
            
                // The extra 4 bytes reach this file's end field; for example, an end of 0x164 with
                // SizeDif 30 becomes 0x182.
                rfs.Seek(FATBOffset + 4 + 4 + (FileID * 8), SeekOrigin.Begin);
                uint OldFileEnd = ReadUInt(rfs);
                rfs.Seek(-4, SeekOrigin.Current);
                // The uint plus int sum is a long; Convert.ToUInt32 throws OverflowException if it
                // is negative.
                WriteUInt(rfs, Convert.ToUInt32(OldFileEnd + SizeDif));

                FileSizes[FileID] = (uint)NewFile.Length;

                // For example, shrinking from 100 to 60 bytes fills the 40 freed bytes before the
                // old end with 0xFF.
                if (SizeDif < 0) //if the new file is smaller, write garbage over the end
                {
                    byte[] WriteMe = new byte[-SizeDif];
                    for (int a = 0; a < WriteMe.Length; a++)
                    {
                        WriteMe[a] = 0xFF;
                    }
                    // Fill from the new end up to the old end. OldFileEnd holds the end value read
                    // before the update.
                    rfs.Seek(FIMGOffset + OldFileEnd + SizeDif, SeekOrigin.Begin);
                    rfs.Write(WriteMe, 0, WriteMe.Length);
                }
            }
            finally
            {
                rfs.Dispose();
            }
        }







        /// <summary>
        /// Assembles four bytes little-endian; 10 00 02 00 gives 0x00020010.
        /// </summary>
        UInt32 ReadUInt(FileStream fs)
        {
            byte[] Buffer = new byte[4];
            fs.Read(Buffer, 0, 4);
            UInt32 tmp = Buffer[0];
            tmp += (UInt32)(Buffer[1] * 0x100);
            tmp += (UInt32)(Buffer[2] * 0x10000);
            tmp += (UInt32)(Buffer[3] * 0x1000000);
            return tmp;
        }

        /// <summary>
        /// Little-endian two-byte read; 03 F0 gives 0xF003.
        /// </summary>
        UInt16 ReadUShort(FileStream fs)
        {
            byte[] Buffer = new byte[2];
            fs.Read(Buffer, 0, 2);
            return (UInt16)(Buffer[0] + (Buffer[1]*0x100));
        }

        /// <summary>
        /// Maps each byte to the char with the same code; a zero length reads nothing.
        /// </summary>
        string ReadString(FileStream fs, int StringLength)
        {
            if (StringLength == 0)
            {
                return "";
            }
            byte[] Filename = new byte[StringLength];
            fs.Read(Filename, 0, StringLength);
            StringBuilder Temp = new StringBuilder(StringLength);
            for (int a = 0; a < StringLength;a++)
            {
                Temp.Append((char)Filename[a]);
            }
            return Temp.ToString();
        }

        /// <summary>
        /// Writes the lowest byte first, the inverse of ReadUInt.
        /// </summary>
        void WriteUInt(FileStream fs, uint WriteThis)
        {
            byte[] Buffer = new byte[4];
            Buffer[0] = (byte) (WriteThis & 0xFF);
            WriteThis >>= 8;
            Buffer[1] = (byte)(WriteThis & 0xFF);
            WriteThis >>= 8;
            Buffer[2] = (byte)(WriteThis & 0xFF);
            WriteThis >>= 8;
            Buffer[3] = (byte)WriteThis;
            fs.Write(Buffer, 0, 4);
        }
        
    }
}
