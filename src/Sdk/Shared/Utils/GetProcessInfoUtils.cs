/*
 * Reads another process's command line or current folder in four steps: it queries the process's
 * basic information for the PEB address, reads the parameters-block pointer out of the PEB, reads
 * a UNICODE_STRING from that block, and finally reads the UTF-16 text it points to. The two public
 * readers differ only in the pair of offsets they pass to ReadParameter, one for the 64-bit layout
 * and one for the 32-bit layout. Any failure along the way yields "", as does a non-Windows
 * platform.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TorroRia.Sdk.Shared.Utils
{
    /// <summary>
    /// Reads another process's command line and current folder from its process parameters
    /// </summary>
    public static class GetProcessInfoUtils
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            /// <summary>
            /// Only PebBaseAddress is read; the other fields give the struct the sequential layout
            /// and the size whose length is passed to the query.
            /// </summary>
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr process, IntPtr baseAddress, byte[] buffer, IntPtr size, out IntPtr numberOfBytesRead);

        /// <summary>
        /// The process's command line, "" where it can't be read
        /// </summary>
        public static string GetCommandLine(Process process)
        {
            return ReadParameter(process, 0x70, 0x40);
        }

        /// <summary>
        /// The process's current folder, "" where it can't be read
        /// </summary>
        public static string GetCurrentDirectory(Process process)
        {
            return ReadParameter(process, 0x38, 0x24);
        }

        /// <summary>
        /// One line describing the start info, for the log
        /// </summary>
        public static string toString(ProcessStartInfo startInfo)
        {
            return $"FileName:[ {startInfo.FileName} ]; Arguments:[ {startInfo.Arguments} ]; WorkingDirectory:[ {startInfo.WorkingDirectory} ]; UseShellExecute:[ {startInfo.UseShellExecute} ]";
        }

        /// <summary>
        /// Reads a UNICODE_STRING of RTL_USER_PROCESS_PARAMETERS at the offset for this bitness
        /// </summary>
        private static string ReadParameter(Process process, int offset64, int offset32)
        {
            if (!OperatingSystem.IsWindows())
                return "";
            try
            {
                var handle = process.Handle;
                var info = new ProcessBasicInformation();
                if (NtQueryInformationProcess(handle, 0, ref info, Marshal.SizeOf(info), out _) != 0)
                    return "";
                // The offsets are chosen by this process's pointer size, so the 64-bit pair
                // applies only when the updater itself runs as 64-bit.
                var is64 = IntPtr.Size == 8;
                var parameters = ReadPointer(handle, info.PebBaseAddress + (is64 ? 0x20 : 0x10));
                // A UNICODE_STRING is two ushort lengths followed by a pointer aligned to pointer
                // size, so reading two pointer widths covers it and the buffer pointer sits at
                // offset IntPtr.Size.
                var unicodeString = ReadBytes(handle, parameters + (is64 ? offset64 : offset32), IntPtr.Size * 2);
                // Length counts bytes, not characters: a Length of 20 decodes to 10 UTF-16
                // characters.
                var length = BitConverter.ToUInt16(unicodeString, 0);
                var buffer = ReadPointer(unicodeString, IntPtr.Size);
                return Encoding.Unicode.GetString(ReadBytes(handle, buffer, length));
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static IntPtr ReadPointer(IntPtr handle, IntPtr address)
        {
            return ReadPointer(ReadBytes(handle, address, IntPtr.Size), 0);
        }

        private static IntPtr ReadPointer(byte[] bytes, int index)
        {
            // On 32-bit the int from ToInt32 converts implicitly to IntPtr.
            return IntPtr.Size == 8 ? (IntPtr)BitConverter.ToInt64(bytes, index) : BitConverter.ToInt32(bytes, index);
        }

        private static byte[] ReadBytes(IntPtr handle, IntPtr address, int size)
        {
            var buffer = new byte[size];
            // A failed read throws Win32Exception with the last error, which the catch in
            // ReadParameter turns into "".
            if (!ReadProcessMemory(handle, address, buffer, size, out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return buffer;
        }
    }
}
