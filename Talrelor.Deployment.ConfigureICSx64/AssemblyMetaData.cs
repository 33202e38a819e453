using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Talrelor.Automation;

namespace Talrelor.Deployment.ConfigureICSx64
{
    /// <summary>
    /// Reads and writes .NET assembly header information
    /// </summary>
    internal class AssemblyMetaData
    {
        #region Public Enums

        /// <summary>
        /// Flags controlling how CLR code is executed
        /// </summary>
        [Flags]
        public enum ClrFlags
        {
            /// <summary>
            /// CLR only
            /// </summary>
            IL_ONLY = 0x01,
            /// <summary>
            /// Must run as x86
            /// </summary>
            X86REQUIRED = 0x02,
            /// <summary>
            /// ILLibrary
            /// </summary>
            IL_LIBRARY = 0x04,
            /// <summary>
            /// Strong named assembly
            /// </summary>
            STRONGNAMESIGNED = 0x08,
            /// <summary>
            /// Native Entry point
            /// </summary>
            NATIVE_ENTRYPOINT = 0x10,
            /// <summary>
            /// Track debug data
            /// </summary>
            TRACKDEBUGDATA = 0x00010000,
        }

        /// <summary>
        /// Windows PE format
        /// </summary>
        public enum PEHeaderVersion : int
        {
            /// <summary>
            /// 32 Bit PE
            /// </summary>
            PE32 = 0x010B,
            /// <summary>
            /// 64 Bit PE
            /// </summary>
            PE32Plus = 0x020B,
        }

        /// <summary>
        /// Processor Architecture
        /// </summary>
        public enum MachineType : int
        {
            /// <summary>
            /// Unknown processor
            /// </summary>
            Unknown = 0x0,
            /// <summary>
            /// 386 or greater
            /// </summary>
            I386 = 0x14C,
            /// <summary>
            /// Intel 64
            /// </summary>
            Itanium = 0x0200,
            /// <summary>
            /// X64 processor
            /// </summary>
            x64 = 0x8664,
        }

        /// <summary>
        /// Architecture of Executable file
        /// </summary>
        public enum TargetPlatform
        {
            /// <summary>
            /// Unknown platform
            /// </summary>
            Unknown,
            /// <summary>
            /// Portable executable (any platform);
            /// </summary>
            AnyCpu,
            /// <summary>
            /// x86
            /// </summary>
            x86,
            /// <summary>
            /// x64
            /// </summary>
            x64,
        }

        #endregion

        #region Private Structs

        /// <summary>
        /// Only the four fields read back are kept; each 40-byte header is read at its start plus
        /// 8, which skips the 8-byte section name.
        /// </summary>
        private struct PESectionHeader
        {
            // Each section header is 40 bytes long

            public Int32 virtualSize;
            public Int32 virtualAddress;
            public Int32 rawSize;
            public Int32 rawAddress;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Path of the file
        /// </summary>
        public string AssemblyPath
        {
            get; set;
        }

        /// <summary>
        /// True if the file has CLR metadata
        /// </summary>
        public bool Managed
        {
            get; set;
        }

        /// <summary>
        /// Version of the PE Header format
        /// </summary>
        public PEHeaderVersion PEHeaderVer
        {
            get; set;
        }

        /// <summary>
        /// Target Platform for the executable
        /// </summary>
        public TargetPlatform Platform
        {
            get; set;
        }

        /// <summary>
        /// Architecture of the Executable
        /// </summary>
        public MachineType Machine
        {
            get; set;
        }

        /// <summary>
        /// File version number
        /// </summary>
        public string FileVersion
        {
            get; set;
        }

        /// <summary>
        /// Number of debug header records
        /// </summary>
        public int DebugHeaderCount
        {
            get; set;
        }

        /// <summary>
        /// Major version of the Common Language Runtime (CLR) required by the image.
        /// </summary>
        public ushort ClrMajorVersion
        {
            get; set;
        }

        /// <summary>
        /// Minor version of the CLR required by the image
        /// </summary>
        public ushort ClrMinorVersion
        {
            get; set;
        }

        /// <summary>
        /// A bitmask indicating flags relevant to the .CLR file image
        /// </summary>
        public UInt32 Flags
        {
            get; set;
        }


        /// <summary>
        /// Flag indicating this executable image contains only IL (MSIL) code
        /// </summary>
        public bool ILOnly
        {
            get
            {
                return ((this.Flags & (uint)ClrFlags.IL_ONLY) == (uint)ClrFlags.IL_ONLY);
            }
        }

        /// <summary>
        /// Flag indicating this executable requires x86 specific code
        /// </summary>
        public bool X86Required
        {
            get
            {
                return ((this.Flags & (uint)ClrFlags.X86REQUIRED) == (uint)ClrFlags.X86REQUIRED);
            }
        }

        /// <summary>
        /// Flag indicating this executable is a Library
        /// </summary>
        public bool ILLibrary
        {
            get
            {
                return ((this.Flags & (uint)ClrFlags.IL_LIBRARY) == (uint)ClrFlags.IL_LIBRARY);
            }
        }

        /// <summary>
        /// Flag indicating this image is signed using a strong name key
        /// </summary>
        public bool Signed
        {
            get
            {
                return ((this.Flags & (uint)ClrFlags.STRONGNAMESIGNED) == (uint)ClrFlags.STRONGNAMESIGNED);
            }
        }

        /// <summary>
        /// Flag indicating this image's entry point is an unmanaged native entry point rather than
        /// a CLR Native entry point
        /// </summary>
        public bool NativeEntryPoint
        {
            get
            {
                return ((this.Flags & (uint)ClrFlags.NATIVE_ENTRYPOINT) == (uint)ClrFlags.NATIVE_ENTRYPOINT);
            }
        }

        #endregion

        #region Public Static Methods

        /// <summary>
        /// Sets Common Language Runtime (CLR) flags for the specified executable
        /// </summary>
        /// <param name="file">File or Assembly to modify</param>
        /// <param name="flags">New flags</param>
        /// <exception cref="System.IO.IOException">Thrown if IOException occurs.</exception>
        /// <exception cref="System.Security.SecurityException">Thrown if SecurityException occurs.</exception>
        /// <exception cref="System.Exception">This exception is thrown.</exception>
        public static void SetClrFlags(string file, ClrFlags flags)
        {
            // The instance only carries Managed between steps; nothing read here is returned to
            // the caller.
            AssemblyMetaData info = new AssemblyMetaData();
            info.AssemblyPath = file;
            try
            {                
                using (FileStream reader = new FileStream(file, FileMode.Open, FileAccess.ReadWrite))
                {
                    // Files under 1024 bytes are skipped silently, not reported as errors.
                    if (reader.Length < 1024)
                        return; // not a valid exe or dll

                    using (BinaryReader codes = new BinaryReader(reader))
                    {

                        // 0x5A4D is "MZ" read little-endian; any other start means the file is
                        // left untouched with no log entry.
                        if (codes.ReadUInt16() != 0x5A4D)
                            return; // not a valid exe or dll

                        // Position of PE signature is always stored at 0x3C, length is Int32
                        reader.Position = 0x3C;
                        // e_lfanew: file offset of the "PE\0\0" signature.
                        Int32 peOffset = codes.ReadInt32();
                        // The signature (4 bytes) plus the COFF file header (20 bytes) come before
                        // the optional header, hence +24.
                        Int32 peStart = peOffset + 24;
                        reader.Position = peOffset;

                        // 17744 is 0x4550, the little-endian value of "PE\0\0".
                        if (codes.ReadUInt32() != 17744)
                            throw new Exception("Invalid PE Header.  Expected \"PE\\0\\0\"");

                        //Determine whether image is 32 or 64 bit
                        info.Machine = (MachineType)codes.ReadUInt16();
                        // The section count follows Machine directly in the COFF header, so these
                        // two reads must stay in this order.
                        UInt16 PESectionCount = codes.ReadUInt16();

                        // Return cursor again to start of PE header data
                        reader.Position = peStart;

                        info.PEHeaderVer = (PEHeaderVersion)codes.ReadUInt16();

                        // Two different basic formats of PE files exist
                        // 64-bit files (PE32+) have additional 16-bytes in thier structure
                        Int32 peHeaderSize;
                        switch (info.PEHeaderVer)
                        {
                            case PEHeaderVersion.PE32:
                                // 0x60 and 0x70 are where the data directory table starts inside
                                // the optional header for PE32 and PE32+.
                                peHeaderSize = 0x60;
                                break;
                            case PEHeaderVersion.PE32Plus:
                                peHeaderSize = 0x70;
                                break;
                            default:
                                throw new Exception("Invalid Image Format.  Unrecognized PE header format");
                        }

                        // 16 data directories of 8 bytes each (128) follow, so section headers
                        // start at peStart + 0xE0 for PE32, or 0xF0 for PE32+.
                        Int32 PESectionHeaderBase = peHeaderSize + 128;

                        // Get the PE Section headers (used to navigate unmanaged code header)
                        // A memory map of the unmanaged portion of our executable (relative to section)
                        reader.Position = peStart + PESectionHeaderBase;
                        List<PESectionHeader> peSections = new List<PESectionHeader>();
                        for (int i = 0; i < PESectionCount; i++)
                        {
                            PESectionHeader section = new PESectionHeader();
                            // The offset is recomputed each pass instead of relying on stream
                            // position, since every read moves 8 bytes into the entry.
                            int sectionOffset = peStart + PESectionHeaderBase + i * 40;

                            reader.Position = sectionOffset + 8;
                            section.virtualSize = codes.ReadInt32();
                            section.virtualAddress = codes.ReadInt32();
                            section.rawSize = codes.ReadInt32();
                            section.rawAddress = codes.ReadInt32();

                            peSections.Add(section);
                        }

                        // Directory Pointers
                        reader.Position = peStart + peHeaderSize + 112;
                        Int32 directoryAddress = codes.ReadInt32();
                        Int32 directorySize = codes.ReadInt32();

                        if (directoryAddress != 0)
                        {
                            // A CLR header is 72 bytes (0x48); any other size aborts before
                            // anything is written.
                            if (directorySize != 0x48)
                                throw new Exception("Invalid CLR Header size");
                            info.Managed = true;
                        }

                        // A native image throws here and is logged via the generic catch branch as
                        // an unknown conversion error.
                        if (!info.Managed)
                            throw new Exception("Specified file is not managed: " + file);

                        // Throws if no section holds the RVA, so the write never lands at an
                        // unmapped offset.
                        Int32 dataAddress = GetRawAddress(peSections, directoryAddress);

                        // Write new CLR version flags
                        reader.Position = dataAddress + 16;
                        // The writer wraps the same stream, so it writes exactly at the position
                        // just set; the value replaces all flag bits, not just the changed ones.
                        BinaryWriter writer = new BinaryWriter(reader);
                        writer.Write((UInt32)flags);
                        writer.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // indicate that we did not have write permission for the file to be converted
                if (ex is UnauthorizedAccessException)
                {
                    // UnauthorizedAccessException and IOException share one access-denied message;
                    // every failure is swallowed here and the caller cannot tell it failed.
                    Logger.WriteToAllLogs(string.Format(Convert.ToString(Utilities.GetResourceValue(Constants.StrIciErrorConvertX64AccessDenied)), file));
                    Logger.WriteToErrorLog(ex.Message);
                }
                else if (ex is IOException)
                {
                    Logger.WriteToAllLogs(string.Format(Convert.ToString(Utilities.GetResourceValue(Constants.StrIciErrorConvertX64AccessDenied)), file));
                    Logger.WriteToErrorLog(ex.Message);
                }
                else
                {
                    Logger.WriteToAllLogs(string.Format(Convert.ToString(Utilities.GetResourceValue(Constants.StrIciErrorConvertAssemblyX64Unknown)), file));
                    Logger.WriteToErrorLog(ex.Message);

                }
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Reads CLR metadata from the provided file and returns details in an
        /// instance of AssemblyMetaData.
        /// </summary>
        /// <param name="file">Path of the file to read from</param>
        /// <returns>Metadata</returns>
        /// <exception cref="System.Exception">Thrown if unknown executable header.</exception>
        public static AssemblyMetaData ReadFile(string file)
        {
            AssemblyMetaData info = new AssemblyMetaData();
            info.AssemblyPath = file;

            using (FileStream reader = new FileStream(file, FileMode.Open, FileAccess.Read))
            {

                // Returns null instead of throwing for files too small or without the "MZ" mark,
                // so callers must test for null.
                if (reader.Length < 1024)
                    return null;// not a valid exe or dll

                using (BinaryReader codes = new BinaryReader(reader))
                {

                    if (codes.ReadUInt16() != 0x5A4D)
                        return null; // not a valid exe or dll

                    // Position of PE signature is always stored at 0x3C, length is Int32
                    reader.Position = 0x3C;
                    Int32 peOffset = codes.ReadInt32();
                    Int32 peStart = peOffset + 24;
                    reader.Position = peOffset;

                    if (codes.ReadUInt32() != 17744)
                        throw new Exception("Invalid PE Header.  Expected \"PE\\0\\0\"");

                    //Determine whether image is 32 or 64 bit
                    info.Machine = (MachineType)codes.ReadUInt16();
                    UInt16 PESectionCount = codes.ReadUInt16();

                    // Return cursor again to start of PE header data
                    reader.Position = peStart;

                    info.PEHeaderVer = (PEHeaderVersion)codes.ReadUInt16();

                    Int32 peHeaderSize;
                    switch (info.PEHeaderVer)
                    {
                        case PEHeaderVersion.PE32:
                            peHeaderSize = 0x60;
                            break;
                        case PEHeaderVersion.PE32Plus:
                            peHeaderSize = 0x70;
                            break;
                        default:
                            throw new Exception("Invalid Image Format.  Unrecognized PE header format");
                    }

                    Int32 PESectionHeaderBase = peHeaderSize + 128;

                    // Get the PE Section headers (used to navigate unmanaged code header)
                    // A memory map of the unmanaged portion of our executable (relative to section)
                    reader.Position = peStart + PESectionHeaderBase;
                    List<PESectionHeader> peSections = new List<PESectionHeader>();
                    for (int i = 0; i < PESectionCount; i++)
                    {
                        PESectionHeader section = new PESectionHeader();
                        int sectionOffset = peStart + PESectionHeaderBase + i * 40;

                        reader.Position = sectionOffset + 8;
                        section.virtualSize = codes.ReadInt32();
                        section.virtualAddress = codes.ReadInt32();
                        section.rawSize = codes.ReadInt32();
                        section.rawAddress = codes.ReadInt32();

                        peSections.Add(section);
                    }

                    // Directory Pointers
                    reader.Position = peStart + peHeaderSize + 48;
                    Int32 debugAddress = codes.ReadInt32();
                    Int32 debugSize = codes.ReadInt32();

                    if (debugSize > 0 && debugAddress > 0)
                    {
                        // Each debug directory entry is 28 bytes, e.g. a size of 56 gives 2
                        // entries.
                        info.DebugHeaderCount = debugSize / 28;
                    }

                    reader.Position = peStart + peHeaderSize + 112;
                    Int32 directoryAddress = codes.ReadInt32();
                    Int32 directorySize = codes.ReadInt32();

                    if (directoryAddress != 0)
                    {
                        if (directorySize != 0x48)
                            throw new Exception("Invalid CLR Header size");
                        info.Managed = true;
                    }

                    if (info.Managed)
                    {
                        Int32 dataAddress = GetRawAddress(peSections, directoryAddress);

                        // COR Header
                        reader.Position = dataAddress;
                        // Read in field order; size and the metadata directory are consumed only
                        // to move the stream to Flags.
                        Int32 size = codes.ReadInt32();
                        info.ClrMajorVersion = codes.ReadUInt16();
                        info.ClrMinorVersion = codes.ReadUInt16();

                        Int32 codeManagerTable = codes.ReadInt32();
                        Int32 codeManagerTableSize = codes.ReadInt32();

                        // Flags
                        info.Flags = codes.ReadUInt32();

                        // PE32+ is always reported as x64 regardless of flags; for PE32, a
                        // required-32-bit flag or a native-code image means x86, otherwise AnyCpu.
                        if (info.PEHeaderVer == PEHeaderVersion.PE32Plus)
                        {
                            info.Platform = TargetPlatform.x64;
                        }
                        else
                        {
                            if (info.X86Required || !info.ILOnly)
                            {
                                info.Platform = TargetPlatform.x86;
                            }
                            else
                            {
                                info.Platform = TargetPlatform.AnyCpu;
                            }
                        }
                    }
                }
            }
            // Obtain Version information
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(file);
            info.FileVersion = version.FileVersion;
            return info;
        }

        #endregion

        #region Private Static Methods

        /// <summary>
        /// Converts a relative virtual address into a raw file offset
        /// </summary>
        /// <param name="sections">PE section headers of the file</param>
        /// <param name="rva">Relative virtual address</param>
        /// <returns>Raw offset in the file</returns>
        private static int GetRawAddress(List<PESectionHeader> sections, int rva)
        {
            // The first section whose virtual range contains the RVA wins; raw offset = RVA -
            // section VA + section raw address, e.g. 0x2008 in a section at VA 0x2000, raw 0x200
            // gives 0x208.
            foreach (PESectionHeader section in sections)
            {
                if (rva >= section.virtualAddress &&
                    rva < (section.virtualAddress + section.virtualSize))
                {
                    return (rva - section.virtualAddress) + section.rawAddress;
                }
            }
            // Thrown when no section contains the RVA, including when the file has no sections.
            throw new Exception("Could find section containing specified RVA address");
        }

        #endregion
    }
}
