/*
 * Reads a PE image's headers out of another process's memory and keeps the values a debugger
 * needs: architecture, link timestamp, image size and PDB identity. The constructor runs the whole
 * parse: ParsePeFileHeader reads the DOS header, follows e_lfanew to the NT headers, tries the
 * 64-bit layout and then the 32-bit one, and scans the section table before calling ReadDebugDir.
 * ReadDebugDir looks for a CodeView RSDS record, whose GUID, age and name GetSymbolFileId later
 * turns into a DkmPdbFileId. All reads go through ReadPeFileHeader, which throws unless the whole
 * buffer was filled.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Symbols;

using System.IO;
using System.ComponentModel;
using System.Text;

namespace RennoLix.RtBaseDm
{
    /// <summary>
    /// Fields are set only by the constructor's parse and afterwards are only read through the
    /// properties, so an instance does not change after it is built.
    /// </summary>
    public sealed class PeFileHeader
    {
        #region Public derived types



        /// <summary>
        /// Byte sizes of the marshaled structs, computed once at type load; with Pack = 1 they
        /// match the packed PE layouts, for example 64 for the DOS header, 20 for the file header,
        /// 40 for a section header and 28 for a debug directory entry.
        /// </summary>
        public static readonly int IMAGE_DOS_HEADER_SIZE = Marshal.SizeOf(typeof(IMAGE_DOS_HEADER));
        public static readonly int IMAGE_SIZEOF_FILE_HEADER = Marshal.SizeOf(typeof(IMAGE_FILE_HEADER));
        public static readonly int IMAGE_DATA_DIRECTORY_SIZE = Marshal.SizeOf(typeof(IMAGE_DATA_DIRECTORY));
        public static readonly int IMAGE_OPTIONAL_HEADER64_SIZE = Marshal.SizeOf(typeof(IMAGE_OPTIONAL_HEADER64));
        public static readonly int IMAGE_OPTIONAL_HEADER32_SIZE = Marshal.SizeOf(typeof(IMAGE_OPTIONAL_HEADER32));
        /// <summary>
        /// The 64-bit NT headers come to 264 bytes and the 32-bit ones to 248, so a buffer of the
        /// 64-bit size holds either layout.
        /// </summary>
        public static readonly int IMAGE_NT_HEADERS64_SIZE = Marshal.SizeOf(typeof(IMAGE_NT_HEADERS64));
        public static readonly int IMAGE_NT_HEADERS32_SIZE = Marshal.SizeOf(typeof(IMAGE_NT_HEADERS32));
        public static readonly int IMAGE_SIZEOF_SECTION_HEADER = Marshal.SizeOf(typeof(IMAGE_SECTION_HEADER));
        public static readonly int IMAGE_DEBUG_DIRECTORY_SIZE = Marshal.SizeOf(typeof(IMAGE_DEBUG_DIRECTORY));
        public static readonly int SizeOfGuid = Marshal.SizeOf(typeof(Guid));
        /// <summary>
        /// Sums 4 + 16 + 4 + 1 = 25: signature, GUID, age and one terminator byte with no name
        /// characters; ReadDebugDir compares entry sizes against this value minus 1 and subtracts
        /// it to get the name length.
        /// </summary>
        public static readonly int CV_INFO_PDB70_MIN_SIZE =     // 24 is min size, add 1 for null terminator
                Marshal.SizeOf(typeof(UInt32))
                + Marshal.SizeOf(typeof(Guid))
                + Marshal.SizeOf(typeof(UInt32))
                + Marshal.SizeOf(typeof(Byte));


        /// <summary>
        /// Bit flags for IMAGE_FILE_HEADER.Characteristics; several can be set at once, so test
        /// each with &amp; rather than ==.
        /// </summary>
        [Flags]
        public enum ImageFileHeaderCharacteristics : UInt16
        {
            IMAGE_FILE_RELOCS_STRIPPED = 0x0001,
            IMAGE_FILE_EXECUTABLE_IMAGE = 0x0002,
            IMAGE_FILE_LINE_NUMS_STRIPPED = 0x0004,
            IMAGE_FILE_LOCAL_SYMS_STRIPPED = 0x0008,
            IMAGE_FILE_LARGE_ADDRESS_AWARE = 0x0020,
            IMAGE_FILE_32BIT_MACHINE = 0x0100,
            IMAGE_FILE_DEBUG_STRIPPED = 0x0200,
            IMAGE_FILE_SYSTEM = 0x1000,
            IMAGE_FILE_DLL = 0x2000,
            IMAGE_FILE_UP_SYSTEM_ONLY = 0x4000
        }




        /// <summary>
        /// Flags for IMAGE_SECTION_HEADER.Characteristics; most are single bits that combine with
        /// |.
        /// </summary>
        [Flags]
        public enum ImageSectionHeaderCharacteristics : UInt32
        {
            IMAGE_SCN_TYPE_NO_PAD = 0x00000008,  // Reserved.

            IMAGE_SCN_CNT_CODE = 0x00000020,  // Section contains code.
            IMAGE_SCN_CNT_INITIALIZED_DATA = 0x00000040,  // Section contains initialized data.
            IMAGE_SCN_CNT_UNINITIALIZED_DATA = 0x00000080,  // Section contains uninitialized data.

            IMAGE_SCN_LNK_OTHER = 0x00000100,  // Reserved.
            IMAGE_SCN_LNK_INFO = 0x00000200,  // Section contains comments or some other type of information.
            IMAGE_SCN_LNK_REMOVE = 0x00000800,  // Section contents will not become part of image.
            IMAGE_SCN_LNK_COMDAT = 0x00001000,  // Section contents comdat.
            IMAGE_SCN_NO_DEFER_SPEC_EXC = 0x00004000,  // Reset speculative exceptions handling bits in the TLB entries for this section.
            IMAGE_SCN_GPREL = 0x00008000,  // Section content can be accessed relative to GP
            /// <summary>
            /// Shares 0x00008000 with IMAGE_SCN_GPREL, and IMAGE_SCN_MEM_16BIT below shares
            /// 0x00020000 with IMAGE_SCN_MEM_PURGEABLE, so a value cannot tell which name of such a
            /// pair was meant.
            /// </summary>
            IMAGE_SCN_MEM_FARDATA = 0x00008000,
            IMAGE_SCN_MEM_PURGEABLE = 0x00020000,
            IMAGE_SCN_MEM_16BIT = 0x00020000,
            IMAGE_SCN_MEM_LOCKED = 0x00040000,
            IMAGE_SCN_MEM_PRELOAD = 0x00080000,

            /// <summary>
            /// The ALIGN values are not separate bits but a 4-bit number in bits 20 to 23:
            /// 0x00500000 gives 5, and the alignment is 1 &lt;&lt; (5 - 1) = 16 bytes.
            /// </summary>
            IMAGE_SCN_ALIGN_1BYTES = 0x00100000,
            IMAGE_SCN_ALIGN_2BYTES = 0x00200000,
            IMAGE_SCN_ALIGN_4BYTES = 0x00300000,
            IMAGE_SCN_ALIGN_8BYTES = 0x00400000,
            IMAGE_SCN_ALIGN_16BYTES = 0x00500000,  // Default alignment if no others are specified.
            IMAGE_SCN_ALIGN_32BYTES = 0x00600000,
            IMAGE_SCN_ALIGN_64BYTES = 0x00700000,
            IMAGE_SCN_ALIGN_128BYTES = 0x00800000,
            IMAGE_SCN_ALIGN_256BYTES = 0x00900000,
            IMAGE_SCN_ALIGN_512BYTES = 0x00A00000,
            IMAGE_SCN_ALIGN_1024BYTES = 0x00B00000,
            IMAGE_SCN_ALIGN_2048BYTES = 0x00C00000,
            IMAGE_SCN_ALIGN_4096BYTES = 0x00D00000,
            IMAGE_SCN_ALIGN_8192BYTES = 0x00E00000,

            /// <summary>
            /// Isolate the alignment number with this mask and compare the result with one ALIGN
            /// constant; testing with &amp; alone misleads, since ALIGN_4BYTES (3) contains the
            /// bits of both ALIGN_1BYTES (1) and ALIGN_2BYTES (2).
            /// </summary>
            IMAGE_SCN_ALIGN_MASK = 0x00F00000,

            IMAGE_SCN_LNK_NRELOC_OVFL = 0x01000000,  // Section contains extended relocations.
            IMAGE_SCN_MEM_DISCARDABLE = 0x02000000,  // Section can be discarded.
            IMAGE_SCN_MEM_NOT_CACHED = 0x04000000,  // Section is not cachable.
            IMAGE_SCN_MEM_NOT_PAGED = 0x08000000,  // Section is not pageable.
            IMAGE_SCN_MEM_SHARED = 0x10000000,  // Section is shareable.
            IMAGE_SCN_MEM_EXECUTE = 0x20000000,  // Section is executable.
            IMAGE_SCN_MEM_READ = 0x40000000,  // Section is readable.
            IMAGE_SCN_MEM_WRITE = 0x80000000,  // Section is writeable.
        }




        /// <summary>
        /// Pack = 1 keeps each field at its exact byte offset in the 64-byte DOS header, so
        /// Marshal.PtrToStructure over the raw bytes read from the process fills it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_DOS_HEADER
        {      // DOS .EXE header
            public readonly UInt16 e_magic;                     // Magic number
            public readonly UInt16 e_cblp;                      // Bytes on last page of file
            public readonly UInt16 e_cp;                        // Pages in file
            public readonly UInt16 e_crlc;                      // Relocations
            public readonly UInt16 e_cparhdr;                   // Size of header in paragraphs
            public readonly UInt16 e_minalloc;                  // Minimum extra paragraphs needed
            public readonly UInt16 e_maxalloc;                  // Maximum extra paragraphs needed
            public readonly UInt16 e_ss;                        // Initial (relative) SS value
            public readonly UInt16 e_sp;                        // Initial SP value
            public readonly UInt16 e_csum;                      // Checksum
            public readonly UInt16 e_ip;                        // Initial IP value
            public readonly UInt16 e_cs;                        // Initial (relative) CS value
            public readonly UInt16 e_lfarlc;                    // File address of relocation table
            public readonly UInt16 e_ovno;                      // Overlay number
            /// <summary>
            /// ByValArray with SizeConst makes the marshaler copy exactly 4 inline words here
            /// instead of expecting a pointer to an array.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public readonly UInt16[] e_res;                     // Reserved words
            public readonly UInt16 e_oemid;                     // OEM identifier (for e_oeminfo)
            public readonly UInt16 e_oeminfo;                   // OEM information; e_oemid specific
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public readonly UInt16[] e_res2;                    // Reserved words
            /// <summary>
            /// ParsePeFileHeader adds this value to the image base address, because the headers sit
            /// at the same offset in the loaded image as in the file.
            /// </summary>
            public readonly Int32 e_lfanew;                     // File address of new exe header
        }




        /// <summary>
        /// Follows the 4-byte signature in both NT header layouts; Machine decides which
        /// architecture is accepted, and NumberOfSections sets how many section headers are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_FILE_HEADER
        {       // COFF file header
            public readonly UInt16 Machine;
            public readonly UInt16 NumberOfSections;
            public readonly UInt32 TimeDateStamp;
            public readonly UInt32 PointerToSymbolTable;
            public readonly UInt32 NumberOfSymbols;
            public readonly UInt16 SizeOfOptionalHeader;
            public readonly UInt16 Characteristics;
        }




        /// <summary>
        /// One DataDirectory slot: an address relative to the image base plus a size in bytes; only
        /// the debug slot is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_DATA_DIRECTORY
        {
            public readonly UInt32 VirtualAddress;
            public readonly UInt32 Size;
        }




        /// <summary>
        /// 32-bit optional header, 224 bytes with Pack = 1; its extra BaseOfData and 4-byte
        /// ImageBase and stack and heap sizes put DataDirectory 16 bytes earlier than in the 64-bit
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_OPTIONAL_HEADER32
        {
            // Standard fields.

            public readonly UInt16 Magic;
            public readonly Byte MajorLinkerVersion;
            public readonly Byte MinorLinkerVersion;
            public readonly UInt32 SizeOfCode;
            public readonly UInt32 SizeOfInitializedData;
            public readonly UInt32 SizeOfUninitializedData;
            public readonly UInt32 AddressOfEntryPoint;
            public readonly UInt32 BaseOfCode;
            public readonly UInt32 BaseOfData;

            // NT additional fields.

            public readonly UInt32 ImageBase;
            public readonly UInt32 SectionAlignment;
            public readonly UInt32 FileAlignment;
            public readonly UInt16 MajorOperatingSystemVersion;
            public readonly UInt16 MinorOperatingSystemVersion;
            public readonly UInt16 MajorImageVersion;
            public readonly UInt16 MinorImageVersion;
            public readonly UInt16 MajorSubsystemVersion;
            public readonly UInt16 MinorSubsystemVersion;
            public readonly UInt32 Win32VersionValue;
            public readonly UInt32 SizeOfImage;
            public readonly UInt32 SizeOfHeaders;
            public readonly UInt32 CheckSum;
            public readonly UInt16 Subsystem;
            public readonly UInt16 DllCharacteristics;
            public readonly UInt32 SizeOfStackReserve;
            public readonly UInt32 SizeOfStackCommit;
            public readonly UInt32 SizeOfHeapReserve;
            public readonly UInt32 SizeOfHeapCommit;
            public readonly UInt32 LoaderFlags;
            public readonly UInt32 NumberOfRvaAndSizes;
            /// <summary>
            /// The marshaled array always has 16 entries whatever NumberOfRvaAndSizes says, so an
            /// index such as IMAGE_DIRECTORY_ENTRY_DEBUG is always in range.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IMAGE_NUMBEROF_DIRECTORY_ENTRIES)]
            public readonly IMAGE_DATA_DIRECTORY[] DataDirectory;
        }




        /// <summary>
        /// 64-bit optional header, 240 bytes; ParsePeFileHeader checks Magic before trusting any
        /// other field, because the same bytes may hold the 32-bit layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_OPTIONAL_HEADER64
        {
            // Standard fields.

            public readonly UInt16 Magic;
            public readonly Byte MajorLinkerVersion;
            public readonly Byte MinorLinkerVersion;
            public readonly UInt32 SizeOfCode;
            public readonly UInt32 SizeOfInitializedData;
            public readonly UInt32 SizeOfUninitializedData;
            public readonly UInt32 AddressOfEntryPoint;
            public readonly UInt32 BaseOfCode;

            // NT additional fields.

            public readonly UInt64 ImageBase;
            public readonly UInt32 SectionAlignment;
            public readonly UInt32 FileAlignment;
            public readonly UInt16 MajorOperatingSystemVersion;
            public readonly UInt16 MinorOperatingSystemVersion;
            public readonly UInt16 MajorImageVersion;
            public readonly UInt16 MinorImageVersion;
            public readonly UInt16 MajorSubsystemVersion;
            public readonly UInt16 MinorSubsystemVersion;
            public readonly UInt32 Win32VersionValue;
            public readonly UInt32 SizeOfImage;
            public readonly UInt32 SizeOfHeaders;
            public readonly UInt32 CheckSum;
            public readonly UInt16 Subsystem;
            public readonly UInt16 DllCharacteristics;
            public readonly UInt64 SizeOfStackReserve;
            public readonly UInt64 SizeOfStackCommit;
            public readonly UInt64 SizeOfHeapReserve;
            public readonly UInt64 SizeOfHeapCommit;
            public readonly UInt32 LoaderFlags;
            public readonly UInt32 NumberOfRvaAndSizes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IMAGE_NUMBEROF_DIRECTORY_ENTRIES)]
            public readonly IMAGE_DATA_DIRECTORY[] DataDirectory;
        }




        /// <summary>
        /// Signature, file header and 32-bit optional header end to end, 248 bytes; the section
        /// table is taken to start right after this size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_NT_HEADERS32
        {
            public readonly UInt32 Signature;                 // == NT_SIGNATURE
            public IMAGE_FILE_HEADER FileHeader;
            public readonly IMAGE_OPTIONAL_HEADER32 OptionalHeader;
        }




        /// <summary>
        /// Same arrangement with the 64-bit optional header, 264 bytes in all; this is the size
        /// read first for every image.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_NT_HEADERS64
        {
            public readonly UInt32 Signature;              // == NT_SIGNATURE
            public IMAGE_FILE_HEADER FileHeader;
            public readonly IMAGE_OPTIONAL_HEADER64 OptionalHeader;
        }




        /// <summary>
        /// 40-byte section header; Name holds 8 raw bytes that ParsePeFileHeader compares one at a
        /// time, so no string conversion or terminator is involved.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_SECTION_HEADER
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IMAGE_SIZEOF_SHORT_NAME)]
            public readonly Byte[] Name;
            public readonly UInt32 Size;
            public readonly UInt32 VirtualAddress;
            public readonly UInt32 SizeOfRawData;
            public readonly UInt32 PointerToRawData;
            public readonly UInt32 PointerToRelocations;
            public readonly UInt32 PointerToLinenumbers;
            public readonly UInt16 NumberOfRelocations;
            public readonly UInt16 NumberOfLinenumbers;
            public readonly UInt32 Characteristics;
        }




        /// <summary>
        /// 28-byte debug directory entry; the directory is an array of these, and ReadDebugDir
        /// walks it at that stride.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_DEBUG_DIRECTORY
        {
            public readonly UInt32 Characteristics;
            public readonly UInt32 TimeDateStamp;
            public readonly UInt16 MajorVersion;
            public readonly UInt16 MinorVersion;
            public readonly UInt32 Type;
            public readonly UInt32 SizeOfData;
            public readonly UInt32 AddressOfRawData;
            public readonly UInt32 PointerToRawData;
        }



        /// <summary>
        /// CodeView record read from a debug entry, 4 + 16 + 4 + 260 = 284 bytes with Pack = 1;
        /// real records are often shorter, so ReadDebugDir pads the bytes it reads to this size
        /// before marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CV_INFO_PDB70
        {
            public readonly UInt32 MagicNumber;     // "RSDS" for PDB70.
            public readonly Guid Mvid;              // GUID, unique identifier for the binary and its debug file.
            public readonly UInt32 Age;             // an increasing value to indicate updates to the PDB.
            // incremented each time the .pdb file is changed      
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_PATH)]
            public readonly Byte[] szUTF8PdbFileName;         // File name of the PDB file, UTF-8 null terminated
        }

        #endregion


        // Public APIs:

        public const UInt16 IMAGE_DOS_SIGNATURE = 0x5A4D;     // "MZ"
        public const UInt32 IMAGE_NT_SIGNATURE = 0x00004550;  // "PE\0\0"
        public const UInt16 IMAGE_FILE_MACHINE_I386 = 0x014C; // x86
        public const UInt16 IMAGE_FILE_MACHINE_ARM = 0x01C0;  // ARM
        public const UInt16 IMAGE_FILE_MACHINE_AMD64 = 0x8664;  // AMD64

        /// <summary>
        /// Values kept in m_processorArch; ProcessorArchitecture converts only INTEL and AMD64 to
        /// DkmProcessorArchitecture.
        /// </summary>
        public const UInt16 PROCESSOR_ARCHITECTURE_INTEL = 0;
        public const UInt16 PROCESSOR_ARCHITECTURE_ARM = 5;
        public const UInt16 PROCESSOR_ARCHITECTURE_AMD64 = 9;
        public const UInt16 PROCESSOR_ARCHITECTURE_UNKNOWN = 0xffff;

        /// <summary>
        /// Fixes the length of DataDirectory in both optional header structs.
        /// </summary>
        public const Int32 IMAGE_NUMBEROF_DIRECTORY_ENTRIES = 16;

        // Directory Entries
        public const Int32 IMAGE_DIRECTORY_ENTRY_EXPORT = 0;     // Export Directory
        public const Int32 IMAGE_DIRECTORY_ENTRY_IMPORT = 1;     // Import Directory
        public const Int32 IMAGE_DIRECTORY_ENTRY_RESOURCE = 2;     // Resource Directory
        public const Int32 IMAGE_DIRECTORY_ENTRY_EXCEPTION = 3;     // Exception Directory
        public const Int32 IMAGE_DIRECTORY_ENTRY_SECURITY = 4;     // Security Directory
        public const Int32 IMAGE_DIRECTORY_ENTRY_BASERELOC = 5;     // Base Relocation Table
        /// <summary>
        /// The slot ParsePeFileHeader reads to locate the debug directory.
        /// </summary>
        public const Int32 IMAGE_DIRECTORY_ENTRY_DEBUG = 6;     // Debug Directory
        public const Int32 IMAGE_DIRECTORY_ENTRY_ARCHITECTURE = 7;     // Architecture Specific Data
        public const Int32 IMAGE_DIRECTORY_ENTRY_GLOBALPTR = 8;     // RVA of GP
        public const Int32 IMAGE_DIRECTORY_ENTRY_TLS = 9;     // TLS Directory
        public const Int32 IMAGE_DIRECTORY_ENTRY_LOAD_CONFIG = 10;    // Load Configuration Directory
        public const Int32 IMAGE_DIRECTORY_ENTRY_BOUND_IMPORT = 11;    // Bound Import Directory in headers
        public const Int32 IMAGE_DIRECTORY_ENTRY_IAT = 12;    // Import Address Table
        public const Int32 IMAGE_DIRECTORY_ENTRY_DELAY_IMPORT = 13;    // Delay Load Import Descriptors
        public const Int32 IMAGE_DIRECTORY_ENTRY_COM_DESCRIPTOR = 14;    // COM Runtime descriptor
        public const Int32 IMAGE_DIRECTORY_ENTRY_Reserved = 15;

        /// <summary>
        /// Values of OptionalHeader.Magic that tell the 64-bit layout from the 32-bit one.
        /// </summary>
        public const Int32 IMAGE_NT_OPTIONAL_HDR64_MAGIC = 0x020b;
        public const Int32 IMAGE_NT_OPTIONAL_HDR32_MAGIC = 0x010b;

        // Subsystem Values
        public const UInt16 IMAGE_SUBSYSTEM_UNKNOWN = 0;     // Unknown subsystem.
        public const UInt16 IMAGE_SUBSYSTEM_NATIVE = 1;     // Image doesn't require a subsystem.
        public const UInt16 IMAGE_SUBSYSTEM_WINDOWS_GUI = 2;     // Image runs in the Windows GUI subsystem.
        public const UInt16 IMAGE_SUBSYSTEM_WINDOWS_CUI = 3;     // Image runs in the Windows character subsystem.
        public const UInt16 IMAGE_SUBSYSTEM_WINDOWS_CE_GUI = 9;     // Image runs in the Windows CE subsystem.
        public const UInt16 IMAGE_SUBSYSTEM_EFI_APPLICATION = 10;
        public const UInt16 IMAGE_SUBSYSTEM_EFI_BOOT_SERVICE_DRIVER = 11;
        public const UInt16 IMAGE_SUBSYSTEM_EFI_RUNTIME_DRIVER = 12;
        public const UInt16 IMAGE_SUBSYSTEM_EFI_ROM = 13;
        public const UInt16 IMAGE_SUBSYSTEM_XBOX = 14;
        public const UInt16 IMAGE_SUBSYSTEM_WINDOWS_BOOT_APPLICATION = 16;

        // Section header format.
        public const Int32 IMAGE_SIZEOF_SHORT_NAME = 8;

        // Debug Format
        public const UInt32 IMAGE_DEBUG_TYPE_UNKNOWN = 0;
        public const UInt32 IMAGE_DEBUG_TYPE_COF = 1;
        /// <summary>
        /// The only debug type ReadDebugDir acts on; entries of every other type are skipped.
        /// </summary>
        public const UInt32 IMAGE_DEBUG_TYPE_CODEVIEW = 2;
        public const UInt32 IMAGE_DEBUG_TYPE_FPO = 3;
        public const UInt32 IMAGE_DEBUG_TYPE_MISC = 4;
        public const UInt32 IMAGE_DEBUG_TYPE_EXCEPTION = 5;
        public const UInt32 IMAGE_DEBUG_TYPE_FIXUP = 6;
        public const UInt32 IMAGE_DEBUG_TYPE_OMAP_TO_SRC = 7;
        public const UInt32 IMAGE_DEBUG_TYPE_OMAP_FROM_SRC = 8;
        public const UInt32 IMAGE_DEBUG_TYPE_BORLAND = 9;
        public const UInt32 IMAGE_DEBUG_TYPE_RESERVED10 = 10;
        public const UInt32 IMAGE_DEBUG_TYPE_CLSID = 11;

        /// <summary>
        /// Sizes szUTF8PdbFileName and caps the number of name bytes decoded.
        /// </summary>
        public const Int32 MAX_PATH = 260;
        /// <summary>
        /// Compared with CV_INFO_PDB70.MagicNumber to accept a CodeView record.
        /// </summary>
        public const Int32 CV_INFO_PDB70_SIGNATURE = 0x53445352;  // "RSDS"




        // Private APIs:

        private UInt64 m_baseAddress;
        /// <summary>
        /// Raw COFF timestamp in seconds since the Unix epoch; TimeDateStamp converts it on each
        /// read.
        /// </summary>
        private UInt32 m_timeDateStamp;
        private UInt32 m_sizeOfImage;
        private Guid m_pdbMvid;
        private UInt32 m_pdbAge;
        private String m_pdbFilePath;
        /// <summary>
        /// Set only when an RSDS record was found; m_pdbMvid, m_pdbAge and m_pdbFilePath mean
        /// something only while this is true, and m_pdbFilePath can still be null when the record
        /// holds no name.
        /// </summary>
        private Boolean m_bPdbInfoPresent;
        /// <summary>
        /// Starts as UNKNOWN; a parse that returns normally has replaced it with AMD64 or INTEL.
        /// </summary>
        private UInt16 m_processorArch = PROCESSOR_ARCHITECTURE_UNKNOWN;

        /// <summary>
        /// Parses at once; InstanceKey and hProcess are handed unchanged to every memory read, and
        /// any parse failure leaves the constructor as an exception, so no partly parsed object is
        /// returned.
        /// </summary>
        public PeFileHeader(int InstanceKey, UIntPtr hProcess, UInt64 baseAddress)
        {
            m_baseAddress = baseAddress;
            ParsePeFileHeader(InstanceKey, hProcess, baseAddress);
        }


        /// <summary>
        /// The base every relative address in the headers was resolved against during the parse.
        /// </summary>
        public UInt64 BaseAddress
        {
            get { return m_baseAddress; }
        }


        /// <summary>
        /// Converts the stored seconds to local time: a stamp of 3600 becomes one hour past the
        /// epoch, then the current zone's UTC offset is added, giving 02:00 in a zone one hour
        /// ahead. The returned value has DateTimeKind.Unspecified.
        /// </summary>
        public DateTime TimeDateStamp
        {
            get
            {
                /* This uses the base Unix date and adds in the seconds, then apply the timezone offset.
                 */
                DateTime loaded = new DateTime(1970, 1, 1, 0, 0, 0);
                loaded = loaded.AddSeconds(m_timeDateStamp);
                loaded = loaded + TimeZone.CurrentTimeZone.GetUtcOffset(loaded);
                return loaded;
            }
        }


        /// <summary>
        /// Returns null when no RSDS record was found; otherwise builds a native PDB id from the
        /// recorded GUID, age and path, where the path is null if the record held no name.
        /// </summary>
        public DkmPdbFileId GetSymbolFileId()
        {
            if (!m_bPdbInfoPresent)
            {
                return null;
            }
            return DkmPdbFileId.Create(DkmSymbolProviderId.NativePDB,
                                       m_pdbMvid,
                                       m_pdbAge,
                                       m_pdbFilePath);
        }


        /// <summary>
        /// Because every parse that completes sets AMD64 or INTEL, the throw can only be reached
        /// while the field still holds its initial UNKNOWN value.
        /// </summary>
        public DkmProcessorArchitecture ProcessorArchitecture
        {
            get
            {
                if (m_processorArch == PROCESSOR_ARCHITECTURE_AMD64)
                {
                    return DkmProcessorArchitecture.PROCESSOR_ARCHITECTURE_AMD64;
                }
                else if (m_processorArch == PROCESSOR_ARCHITECTURE_INTEL)
                {
                    return DkmProcessorArchitecture.PROCESSOR_ARCHITECTURE_INTEL;
                }
                else
                {
                    throw new ApplicationException("RTSS Debugger: ProcessorArchitecture: Unknown processor architecture");
                }
            }
        }


        public UInt32 SizeOfImage
        {
            get { return m_sizeOfImage; }
        }


        /// <summary>
        /// Checks the headers in the order DOS, NT, debug directory, section table. Architecture,
        /// timestamp and image size are stored before any debug data is examined, so they are
        /// filled even when the image has no debug directory.
        /// </summary>
        private void ParsePeFileHeader(int InstanceKey, UIntPtr hProcess, UInt64 baseAddress)
        {
            // The DOS header is read on its own first because e_lfanew, which locates everything
            // else, lies inside it.
            Byte[] buf = new Byte[IMAGE_DOS_HEADER_SIZE];
            ReadPeFileHeader(InstanceKey, hProcess, baseAddress, buf);

            // Pinning keeps the array at a fixed address so the pointer from AddrOfPinnedObject
            // stays valid while PtrToStructure copies the bytes; the handle must be freed on the
            // way out, as it is before the throw below.
            GCHandle pinned_buffer = GCHandle.Alloc(buf, GCHandleType.Pinned);
            var buffer_ptr = pinned_buffer.AddrOfPinnedObject();
            var dos = (IMAGE_DOS_HEADER)Marshal.PtrToStructure(buffer_ptr, typeof(IMAGE_DOS_HEADER));
            if (dos.e_magic != IMAGE_DOS_SIGNATURE)
            {
                pinned_buffer.Free();
                throw new ApplicationException("RTSS Debugger: ParsePeFileHeader: Not a valid DOS file header");
            }

            UInt16 NumberOfSections = 0;
            UInt64 sectionTableAddress = 0;
            IMAGE_DATA_DIRECTORY debugDir;

            // newHeaderLocation is the offset where (m_baseAddress + headerLocation) can find the PE header
            UInt64 newHeaderLocation = baseAddress + (UInt64)dos.e_lfanew;

            // Reads the 264-byte 64-bit size even for a 32-bit image; if the 64-bit checks fail,
            // the same bytes are reinterpreted with the 32-bit layout instead of being read again.
            Byte[] buf64 = new Byte[IMAGE_NT_HEADERS64_SIZE];
            try
            {
                ReadPeFileHeader(InstanceKey, hProcess, newHeaderLocation, buf64);
            }
            catch
            {
                // Releases the DOS buffer's pin before the read error propagates unchanged.
                pinned_buffer.Free();
                throw;
            }

            // attempt to parse 64-bit

            GCHandle pinned_buffer64 = GCHandle.Alloc(buf64, GCHandleType.Pinned);
            var buffer_ptr64 = pinned_buffer64.AddrOfPinnedObject();
            var newHeader64 = (IMAGE_NT_HEADERS64)Marshal.PtrToStructure(buffer_ptr64, typeof(IMAGE_NT_HEADERS64));
            // Both the signature and the 64-bit magic must match; a 32-bit image passes the
            // signature test but carries the 32-bit magic, so it goes to the else branch.
            if ((newHeader64.Signature == IMAGE_NT_SIGNATURE) && (newHeader64.OptionalHeader.Magic == IMAGE_NT_OPTIONAL_HDR64_MAGIC))
            {
                // good
                if (newHeader64.FileHeader.Machine != IMAGE_FILE_MACHINE_AMD64)
                {
                    pinned_buffer.Free();
                    pinned_buffer64.Free();
                    // A 64-bit layout is accepted only with the AMD64 machine code; any other
                    // machine value throws here.
                    throw new ApplicationException("RTSS Debugger: ParsePeFileHeader: Invalid PE file header");
                }

                NumberOfSections = newHeader64.FileHeader.NumberOfSections;
                // The section table is taken to follow the fixed 264-byte headers struct directly;
                // FileHeader.SizeOfOptionalHeader is not consulted.
                sectionTableAddress = newHeaderLocation + (UInt64)IMAGE_NT_HEADERS64_SIZE;
                // Index 6 selects the debug slot; its VirtualAddress and Size drive every step
                // after this if/else.
                debugDir = newHeader64.OptionalHeader.DataDirectory[IMAGE_DIRECTORY_ENTRY_DEBUG];

                // Stored before any debug-data check, so these values remain when the method
                // returns early for an image without debug data.
                m_processorArch = PROCESSOR_ARCHITECTURE_AMD64;
                m_timeDateStamp = newHeader64.FileHeader.TimeDateStamp;
                m_sizeOfImage = newHeader64.OptionalHeader.SizeOfImage;
            }
            else
            {
                // attempt to parse 32-bit

                var newHeader32 = (IMAGE_NT_HEADERS32)Marshal.PtrToStructure(buffer_ptr64, typeof(IMAGE_NT_HEADERS32));
                // The bytes in buf64 are read again with the 32-bit layout; the signature and the
                // 32-bit magic must both match or the image is rejected.
                if ((newHeader32.Signature != IMAGE_NT_SIGNATURE) || (newHeader32.OptionalHeader.Magic != IMAGE_NT_OPTIONAL_HDR32_MAGIC))
                {
                    pinned_buffer.Free();
                    pinned_buffer64.Free();
                    throw new ApplicationException("RTSS Debugger: ParsePeFileHeader: Invalid PE file header");
                }

                // Only the I386 machine code is accepted for the 32-bit layout, so an image marked
                // IMAGE_FILE_MACHINE_ARM is rejected here.
                if (newHeader32.FileHeader.Machine != IMAGE_FILE_MACHINE_I386)
                {
                    pinned_buffer.Free();
                    pinned_buffer64.Free();
                    throw new ApplicationException("RTSS Debugger: ParsePeFileHeader: Invalid PE file header");
                }

                NumberOfSections = newHeader32.FileHeader.NumberOfSections;
                // Uses the 248-byte 32-bit headers size to find where the section table starts.
                sectionTableAddress = newHeaderLocation + (UInt64)IMAGE_NT_HEADERS32_SIZE;
                debugDir = newHeader32.OptionalHeader.DataDirectory[IMAGE_DIRECTORY_ENTRY_DEBUG];

                m_processorArch = PROCESSOR_ARCHITECTURE_INTEL;
                m_timeDateStamp = newHeader32.FileHeader.TimeDateStamp;
                m_sizeOfImage = newHeader32.OptionalHeader.SizeOfImage;
            }

            // Not an error: the architecture, timestamp and size already stored are kept, and
            // GetSymbolFileId will return null.
            if (debugDir.Size == 0)
            {
                pinned_buffer.Free();
                pinned_buffer64.Free();
                return;  // No debug data!!
            }

            // The directory must hold a whole number of 28-byte entries: Size 56 passes as two
            // entries, while 50 throws.
            if ((debugDir.Size % (UInt32)IMAGE_DEBUG_DIRECTORY_SIZE) != 0)
            {
                pinned_buffer.Free();
                pinned_buffer64.Free();
                throw new ApplicationException("RTSS Debugger: ParsePeFileHeader: Invalid IMAGE_DEBUG_DIRECTORY size");
            }

            // Entry count handed to ReadDebugDir, for example 56 / 28 = 2.
            UInt32 numberOfDebugDirEntries = debugDir.Size / (UInt32)IMAGE_DEBUG_DIRECTORY_SIZE;
            if (numberOfDebugDirEntries == 0)
            {
                throw new ApplicationException("RTSS Debugger: ParsePeFileHeader: IMAGE_DEBUG_DIRECTORY has no entries");
            }

            // The DOS header was already copied into dos, so its pin is released here; the pin on
            // buf64 stays until the end of the method.
            pinned_buffer.Free();

            // now read section table
            Byte[] sectionBuf = new Byte[IMAGE_SIZEOF_SECTION_HEADER * NumberOfSections];
            // Fetches every section header in a single read of 40 bytes each, so 6 sections need
            // 240 bytes.
            ReadPeFileHeader(InstanceKey, hProcess, sectionTableAddress, sectionBuf);

            GCHandle pinned_buffer_section = GCHandle.Alloc(sectionBuf, GCHandleType.Pinned);
            var sectionPtr = pinned_buffer_section.AddrOfPinnedObject();
            // Advances sectionPtr 40 bytes per header and stops at the first matching name; if no
            // name matches, the debug directory is never read and m_bPdbInfoPresent stays false.
            for (UInt32 i = 0; i < NumberOfSections; i++)
            {
                var section = (IMAGE_SECTION_HEADER)Marshal.PtrToStructure(sectionPtr, typeof(IMAGE_SECTION_HEADER));
                Boolean match = true;
                // Bytes 1 to 5 must spell "rdata". Other bytes are not compared, so ".rdata1" or
                // "xrdata" also match.
                for (int z = 0; z < IMAGE_SIZEOF_SHORT_NAME; z++)
                {
                    // All 8 positions are visited even after a mismatch, and a single failed
                    // letter clears match for the whole header; positions 0, 6 and 7 are never
                    // tested.
                    if ((z == 1) && (section.Name[z] != (Byte)'r'))
                    {
                        match = false;
                    }
                    else if ((z == 2) && section.Name[z] != (Byte)'d')
                    {
                        match = false;
                    }
                    else if ((z == 3) && section.Name[z] != (Byte)'a')
                    {
                        match = false;
                    }
                    else if ((z == 4) && section.Name[z] != (Byte)'t')
                    {
                        match = false;
                    }
                    else if ((z == 5) && section.Name[z] != (Byte)'a')
                    {
                        match = false;
                    }
                }

                if (match)
                {
                    // The address is the image base plus the debug slot's relative address, not an
                    // offset inside the matched section; the section match only decides whether it
                    // is read at all.
                    UInt64 debugDirAddress = baseAddress + debugDir.VirtualAddress;
                    ReadDebugDir(InstanceKey, hProcess, numberOfDebugDirEntries, debugDirAddress, baseAddress);
                    // Stopping at the first match means the debug directory is read at most once.
                    break;
                }
                sectionPtr = IntPtr.Add(sectionPtr, IMAGE_SIZEOF_SECTION_HEADER);
            }
            pinned_buffer_section.Free();
            pinned_buffer64.Free();
        }


        /// <summary>
        /// Reads debugEntries consecutive 28-byte entries from debugDirAddress and fills the PDB
        /// fields from the first CodeView entry that holds an RSDS record; if no entry qualifies,
        /// the fields stay unset and no exception is raised for that reason.
        /// </summary>
        private void ReadDebugDir(int InstanceKey, UIntPtr hProcess, UInt32 debugEntries, UInt64 debugDirAddress, UInt64 baseAddress)   //throw ERROR
        {
            Byte[] debugBuf = new Byte[IMAGE_DEBUG_DIRECTORY_SIZE * debugEntries];      //throw ERROR
            ReadPeFileHeader(InstanceKey, hProcess, debugDirAddress, debugBuf);

            GCHandle pinned_buffer_debug = GCHandle.Alloc(debugBuf, GCHandleType.Pinned);
            var debugPtr = pinned_buffer_debug.AddrOfPinnedObject();
            // i only counts iterations; debugPtr, advanced 28 bytes on every path that moves to
            // the next entry, is what selects the entry, so a new continue must also advance it or
            // the same entry is read again.
            for (UInt32 i = 1; i <= debugEntries; i++)
            {
                var debugEntry = (IMAGE_DEBUG_DIRECTORY)Marshal.PtrToStructure(debugPtr, typeof(IMAGE_DEBUG_DIRECTORY));
                if (debugEntry.Type == IMAGE_DEBUG_TYPE_CODEVIEW)   // "codeview" debug type
                {
                    // AddressOfRawData is relative to the image base, so the record is read from
                    // the loaded image rather than from PointerToRawData.
                    UInt64 readPdbInfoAddress = baseAddress + debugEntry.AddressOfRawData;

                    // Entries smaller than 24 bytes cannot hold signature, GUID and age and are
                    // skipped; exactly 24 is accepted and yields a record with no name.
                    if (debugEntry.SizeOfData < (UInt32)(CV_INFO_PDB70_MIN_SIZE - 1))
                    {
                        debugPtr = IntPtr.Add(debugPtr, IMAGE_DEBUG_DIRECTORY_SIZE);
                        continue;
                    }

                    // read PDB info header
                    int cvInfoSize = Marshal.SizeOf(typeof(CV_INFO_PDB70));
                    // Reads min(SizeOfData, 284) bytes: a 40-byte entry reads 40, while a 400-byte
                    // entry reads only 284, which limits the name to what szUTF8PdbFileName can
                    // hold.
                    Byte[] readBuf = new Byte[(int)Math.Min(debugEntry.SizeOfData, (UInt32)cvInfoSize)];
                    ReadPeFileHeader(InstanceKey, hProcess, readPdbInfoAddress, readBuf);
                    // infoBuf has the full 284-byte struct size and starts zeroed, so after the
                    // copy any bytes beyond a short record read as zero and PtrToStructure stays
                    // within the array.
                    Byte[] infoBuf = new Byte[cvInfoSize];
                    Buffer.BlockCopy(readBuf, 0, infoBuf, 0, readBuf.Length);

                    GCHandle pinned_buffer_PDB70 = GCHandle.Alloc(infoBuf, GCHandleType.Pinned);
                    var infoPtr = pinned_buffer_PDB70.AddrOfPinnedObject();
                    var infoEntry = (CV_INFO_PDB70)Marshal.PtrToStructure(infoPtr, typeof(CV_INFO_PDB70));
                    // A CodeView entry that is not RSDS is skipped after its pin is freed, and the
                    // search continues with the next entry.
                    if (infoEntry.MagicNumber != CV_INFO_PDB70_SIGNATURE)
                    {
                        pinned_buffer_PDB70.Free();
                        debugPtr = IntPtr.Add(debugPtr, IMAGE_DEBUG_DIRECTORY_SIZE);
                        continue;
                    }

                    // The name length excludes header and terminator: SizeOfData 40 gives 40 - 25
                    // = 15 bytes, 24 gives -1 and 25 gives 0, both leaving the path unset, and the
                    // 260 cap keeps the count inside szUTF8PdbFileName.
                    var pdbNameSize = (int)Math.Min((Int64)debugEntry.SizeOfData - CV_INFO_PDB70_MIN_SIZE, (Int64)MAX_PATH);

                    m_pdbMvid = infoEntry.Mvid;
                    m_pdbAge = infoEntry.Age;
                    // GUID and age are recorded even when no name follows, so GetSymbolFileId can
                    // then build an id with a null path.
                    m_bPdbInfoPresent = true;
                    if (pdbNameSize > 0)
                    {
                        // Decodes exactly pdbNameSize bytes as UTF-8; the terminator lies past
                        // that count and so is not part of the string.
                        m_pdbFilePath = Encoding.UTF8.GetString(infoEntry.szUTF8PdbFileName, 0, pdbNameSize);
                    }
                    pinned_buffer_PDB70.Free();

                    // Only the first RSDS CodeView entry is used; any later ones are never
                    // examined.
                    break;
                }
                debugPtr = IntPtr.Add(debugPtr, IMAGE_DEBUG_DIRECTORY_SIZE);
            }
            pinned_buffer_debug.Free();
        }


        /// <summary>
        /// Fills the whole buffer from the given address in the target process through
        /// NativeMethods.UtilReadMemory, and throws Win32Exception when the call reports failure or
        /// returns fewer bytes than requested, so callers can marshal the buffer without checking
        /// how much arrived.
        /// </summary>
        private void ReadPeFileHeader(int InstanceKey, UIntPtr hProcess, UInt64 address, Byte[] buffer)    //throw ERROR
        {
            UInt32 bytesRead = 0;

            var result = NativeMethods.UtilReadMemory(InstanceKey, hProcess, address, (UInt32)buffer.Length, buffer, ref bytesRead);
            if (result != RtxConfigData.UTIL_READ_MEMORY_SUCCESS)
            {
                // The failing result code becomes the exception's NativeErrorCode, so callers can
                // tell one read failure from another.
                throw new Win32Exception((Int32)result, "RTSS Debugger: ReadPeFileHeader: UtilReadMemory failed");
            }

            if (bytesRead != buffer.Length)
            {
                // Probable cause is reading off the end of the file.
                throw new Win32Exception(0x12b, "RTSS Debugger: ReadPeFileHeader: UtilReadMemory incorrect length");
            }
        }
    }
}
