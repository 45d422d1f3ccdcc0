/*
 * Reads the working folder of another running process out of its memory through native Windows
 * calls, and runs a RestSharp request under a Polly retry policy. GetCurrentDirectory opens the
 * process, finds its PEB (the 32-bit PEB when this process is 64-bit and the target runs under
 * WOW64), then follows pointers through ReadPointer and Read. Read throws on a failed or short
 * read, and the handle is closed however the method ends. ExecuteWithPolicy stands apart from the
 * rest.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Polly.Retry;
using RestSharp;

namespace Trunking_Recorder
{
    public static class ProcessUtilities
    {
        private const int PROCESS_QUERY_INFORMATION = 0x0400;
        private const int PROCESS_VM_READ = 0x0010;
        /// <summary>
        /// Information classes for NtQueryInformationProcess: the basic class yields the native PEB
        /// address, and the WOW64 class yields the 32-bit PEB of a WOW64 process.
        /// </summary>
        private const int ProcessBasicInformation = 0;
        private const int ProcessWow64Information = 26;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process(IntPtr hProcess, out bool Wow64Process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, IntPtr nSize, out IntPtr lpNumberOfBytesRead);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr ProcessHandle, int ProcessInformationClass, IntPtr[] ProcessInformation, int ProcessInformationLength, out int ReturnLength);

        // The working folder of another process: PEB -> RTL_USER_PROCESS_PARAMETERS.CurrentDirectory.DosPath,
        // read with the 32-bit layout when the target is a 32-bit (WOW64) process. Throws on any failure.
        public static string GetCurrentDirectory(int processId)
        {
            // Query rights serve IsWow64Process and NtQueryInformationProcess; VM read rights
            // serve ReadProcessMemory, so both are needed.
            IntPtr Handle = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, processId);
            if (Handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                bool TargetWow64 = false;
                // On a 32-bit system IsWow64Process is not called and TargetWow64 stays false, so
                // Target32 then follows from the system alone.
                if (Environment.Is64BitOperatingSystem && !IsWow64Process(Handle, out TargetWow64))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem && !TargetWow64)
                {
                    throw new InvalidOperationException("A 32-bit process cannot read the working folder of a 64-bit process");
                }

                // For example, a 64-bit system with a WOW64 target gives true, a 64-bit system
                // with a native target gives false, and a 32-bit system gives true.
                bool Target32 = !Environment.Is64BitOperatingSystem || TargetWow64;
                IntPtr Peb;
                int Length;
                if (Environment.Is64BitProcess && TargetWow64)
                {
                    // ProcessWow64Information gives the address of the 32-bit PEB
                    IntPtr[] Wow64Peb = new IntPtr[1];
                    int Status = NtQueryInformationProcess(Handle, ProcessWow64Information, Wow64Peb, IntPtr.Size, out Length);
                    // Status is an NTSTATUS, where 0 means success; any other value is put into
                    // the message in hex.
                    if (Status != 0)
                    {
                        throw new Win32Exception(string.Format("NtQueryInformationProcess failed: 0x{0:X8}", Status));
                    }
                    Peb = Wow64Peb[0];
                }
                else
                {
                    // PROCESS_BASIC_INFORMATION is six pointer-sized fields; PebBaseAddress is the second
                    IntPtr[] BasicInformation = new IntPtr[6];
                    int Status = NtQueryInformationProcess(Handle, ProcessBasicInformation, BasicInformation, IntPtr.Size * 6, out Length);
                    if (Status != 0)
                    {
                        throw new Win32Exception(string.Format("NtQueryInformationProcess failed: 0x{0:X8}", Status));
                    }
                    Peb = BasicInformation[1];
                }

                // PEB.ProcessParameters, then CurrentDirectory.DosPath (a UNICODE_STRING) inside the parameters
                IntPtr Parameters = ReadPointer(Handle, Peb + (Target32 ? 0x10 : 0x20), Target32);
                IntPtr DosPath = Parameters + (Target32 ? 0x24 : 0x38);
                // The first USHORT of the UNICODE_STRING is its length in bytes, not characters,
                // so it goes straight to Read. For example, 20 bytes decode to 10 characters.
                int PathLength = BitConverter.ToUInt16(Read(Handle, DosPath, 2), 0);
                // The Buffer pointer follows Length and MaximumLength, aligned to pointer size: 4
                // bytes in for a 32-bit target, 8 for a 64-bit one.
                IntPtr PathBuffer = ReadPointer(Handle, DosPath + (Target32 ? 4 : 8), Target32);
                return System.Text.Encoding.Unicode.GetString(Read(Handle, PathBuffer, PathLength));
            }
            finally
            {
                CloseHandle(Handle);
            }
        }

        /// <summary>
        /// Reads a pointer at the target's width. An 8-byte pointer is only read for a 64-bit
        /// target, which only a 64-bit caller reaches, so the long always fits IntPtr.
        /// </summary>
        private static IntPtr ReadPointer(IntPtr Handle, IntPtr Address, bool Target32)
        {
            byte[] Value = Read(Handle, Address, Target32 ? 4 : 8);
            if (!Target32)
            {
                return new IntPtr(BitConverter.ToInt64(Value, 0));
            }
            // A 32-bit address above 2 GB does not fit an int, so a 32-bit caller takes its bits as they are
            return Environment.Is64BitProcess ? new IntPtr((long)BitConverter.ToUInt32(Value, 0)) : new IntPtr(BitConverter.ToInt32(Value, 0));
        }

        private static byte[] Read(IntPtr Handle, IntPtr Address, int Size)
        {
            byte[] Buffer = new byte[Size];
            IntPtr BytesRead;
            // A partial read also counts as a failure, so a caller never receives a buffer with
            // bytes that were left unread.
            if (!ReadProcessMemory(Handle, Address, Buffer, new IntPtr(Size), out BytesRead) || BytesRead.ToInt64() != Size)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return Buffer;
        }

        // Runs the request synchronously, retried by the policy; the token cancels both the wait and the request
        public static RestResponse ExecuteWithPolicy(RestClient client, RestRequest request, CancellationToken token, RetryPolicy<RestResponse> policy)
        {
            // The policy judges each response to decide whether to run the request again, and the
            // result it finally keeps is returned.
            return policy.Execute(ct => client.Execute(request, ct), token);
        }
    }
}
