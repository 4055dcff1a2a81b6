using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace WebDAV.SQLiteClient
{
    /// <summary>
    /// Detects whether the current host process runs with Intel CET user shadow
    /// stack enforcement, and whether the host is a .NET 5+ or .NET 9+ process.
    /// </summary>
    public static class CetCompatDetector
    {
        // PROCESS_MITIGATION_POLICY.ProcessUserShadowStackPolicy
        private const int ProcessUserShadowStackPolicy = 15;

        // Flag bit checked in the PE extended DLL characteristics (debug directory entry)
        private const ushort IMAGE_DLLCHARACTERISTICS_EXPLICIT_CET_COMPAT = 0x0001;

        private static string _logPath;

        // Log file under %ProgramData%, written only when EnableLogging is true.
        public static bool EnableLogging = false;

        private static readonly object _logLock = new object();

        private static void Log(string msg)
        {
            // The check comes before any file access, so with logging off nothing is created under
            // ProgramData.
            if (!EnableLogging) return;
            try
            {
                // The path is built lazily and outside the lock. Two threads may both build it,
                // but they arrive at the same value.
                if (_logPath == null)
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "WellaNo", "WebDAVcache", "ShellLibLog");
                    Directory.CreateDirectory(dir);
                    _logPath = Path.Combine(dir, "CetDetector.log");
                }
                lock (_logLock)
                {
                    File.AppendAllText(_logPath,
                        DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// Only the Flags field is declared, so cbBuffer is 4 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct PROCESS_MITIGATION_USER_SHADOW_STACK_POLICY
        {
            public uint Flags;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessMitigationPolicy(
            IntPtr hProcess,
            int policy,
            ref PROCESS_MITIGATION_USER_SHADOW_STACK_POLICY lpBuffer,
            uint cbBuffer);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Each probe runs at most once per process, and the results stay cached even if the
        /// environment changes later.
        /// </summary>
        private static readonly Lazy<bool> _isCetCompatHost = new Lazy<bool>(DetectCetHost, isThreadSafe: true);
        private static readonly Lazy<bool> _isNet5OrHigher = new Lazy<bool>(DetectNet5OrHigher, isThreadSafe: true);
        private static readonly Lazy<bool> _isNet9OrHigher = new Lazy<bool>(DetectNet9OrHigher, isThreadSafe: true);

        /// <summary>
        /// True when CET (user shadow stack) is enforced for the running process.
        /// </summary>
        public static bool IsCetCompatHost
        {
            get { return _isCetCompatHost.Value; }
        }

        /// <summary>
        /// True when coreclr.dll is loaded into the host process (.NET 5 or higher).
        /// </summary>
        public static bool IsNet5OrHigher
        {
            get { return _isNet5OrHigher.Value; }
        }

        /// <summary>
        /// True when the host is a CoreCLR process whose EXE carries the CET PE marker,
        /// or when the host's runtimeconfig.json declares a TFM of net9.0 or higher.
        /// </summary>
        public static bool IsNet9OrHigher
        {
            get { return _isNet9OrHigher.Value; }
        }

        private static bool DetectCetHost()
        {
            // Primary: ask Windows for the shadow stack policy of this process.
            try
            {
                var policy = new PROCESS_MITIGATION_USER_SHADOW_STACK_POLICY();
                uint cb = (uint)Marshal.SizeOf(typeof(PROCESS_MITIGATION_USER_SHADOW_STACK_POLICY));
                if (GetProcessMitigationPolicy(GetCurrentProcess(), ProcessUserShadowStackPolicy, ref policy, cb))
                {
                    // Either flag set means the process runs with shadow stacks enforced.
                    bool strict  = (policy.Flags & 0x1) != 0;   // bit 0
                    bool noExplicitDisable = (policy.Flags & 0x10) != 0; // bit 4
                    return strict | noExplicitDisable;
                }
            }
            catch { }

            // Fallback: inspect the host EXE PE for the CET characteristic flag,
            // used only if the API call fails.
            try
            {
                string hostPath = GetHostExePath();
                if (!string.IsNullOrEmpty(hostPath) && File.Exists(hostPath))
                    return IsPEMarkedCetCompat(hostPath);
            }
            catch { }

            return false;
        }

        private static bool DetectNet5OrHigher()
        {
            try
            {
                return GetModuleHandle("coreclr.dll") != IntPtr.Zero;
            }
            catch { return false; }
        }
    
        // How we determine IsNet9OrHigher
        private static bool DetectNet9OrHigher()
        {
            Log("[CetDetector] DetectNet9OrHigher enter");
            // Tier 2 applies only to CoreCLR hosts. A .NET Framework host goes straight to the
            // runtimeconfig check.
            bool isNet5Plus = IsNet5OrHigher;
            Log($"[CetDetector] Tier2 IsNet5OrHigher={isNet5Plus}");

            if (isNet5Plus)
            {
                try
                {
                    string hostExePath = GetHostExePath();
                    Log($"[CetDetector] Tier2 hostExe={hostExePath ?? "<null>"}");
                    if (!string.IsNullOrEmpty(hostExePath) && File.Exists(hostExePath))
                    {
                        bool marked = IsPEMarkedCetCompat(hostExePath);
                        Log($"[CetDetector] Tier2 IsPEMarkedCetCompat={marked}");
                        // A CET PE marker on a CoreCLR host is taken to mean .NET 9 or higher. An
                        // unmarked EXE falls through to Tier 3 instead of returning false.
                        if (marked)
                        {
                            Log("[CetDetector] DetectNet9OrHigher -> true (coreclr + PE CET marker)");
                            return true;
                        }
                    }
                }
                catch (Exception ex) { Log($"[CetDetector] Tier2 exception: {ex.Message}"); }
            }

            // Tier 3: TFM declared in the host's runtimeconfig.json.
            try
            {
                string hostExePath = GetHostExePath();
                Log($"[CetDetector] Tier3 hostExe={hostExePath ?? "<null>"}");
                if (string.IsNullOrEmpty(hostExePath) || !File.Exists(hostExePath))
                {
                    Log("[CetDetector] Tier3 hostExe missing -> false");
                    return false;
                }

                // For example, C:\app\Foo.exe becomes C:\app\Foo.runtimeconfig.json. A host
                // without that file returns false.
                string configPath = Path.ChangeExtension(hostExePath, ".runtimeconfig.json");
                bool configExists = File.Exists(configPath);
                Log($"[CetDetector] Tier3 configPath={configPath}, exists={configExists}");
                if (!configExists)
                {
                    Log("[CetDetector] Tier3 no runtimeconfig.json -> false");
                    return false;
                }

                bool result = JsonTfmIsNet9OrHigher(File.ReadAllText(configPath));
                Log($"[CetDetector] Tier3 JsonTfmIsNet9OrHigher={result}");
                Log($"[CetDetector] DetectNet9OrHigher -> {result} (tfm parsed)");
                return result;
            }
            catch (Exception ex)
            {
                Log($"[CetDetector] Tier3 exception: {ex.Message}");
                return false;
            }
        }

        private static string GetHostExePath()
        {
            // MainModule can throw, for example when access is denied. Null then means "unknown",
            // and callers treat it as not detected.
            try { return Process.GetCurrentProcess().MainModule?.FileName; }
            catch { return null; }
        }

        /// <summary>
        /// Parse a PE file and check whether the IMAGE_DLLCHARACTERISTICS_EXPLICIT_CET_COMPAT bit is set.
        /// </summary>
        private static bool IsPEMarkedCetCompat(string pePath)
        {
            try
            {
                // The whole file is read into memory to get a few header bytes. Any I/O or parse
                // error counts as not marked.
                byte[] all = File.ReadAllBytes(pePath);
                // 0x40 bytes covers the DOS header, up to and including e_lfanew at 0x3C.
                if (all.Length < 0x40) return false;
                int e_lfanew = BitConverter.ToInt32(all, 0x3C);
                // This only checks enough bytes for the magic. The flags offset is checked
                // separately once the magic is known.
                if (e_lfanew < 0 || e_lfanew + 24 + 2 > all.Length) return false;
                // Magic is read at e_lfanew + 24
                int optHeaderOffset = e_lfanew + 4 + 20;
                ushort magic = BitConverter.ToUInt16(all, optHeaderOffset);
                // Flags are read at offset 70 (PE32+ and PE32) from there
                int dllCharsOff = optHeaderOffset + 70;
                if (dllCharsOff + 2 > all.Length) return false;
                return (ReadExDllCharacteristics(all, e_lfanew, optHeaderOffset, magic) & IMAGE_DLLCHARACTERISTICS_EXPLICIT_CET_COMPAT) != 0;
            }
            catch { return false; }
        }

        private static uint ReadExDllCharacteristics(byte[] all, int e_lfanew, int optHeaderOffset, ushort magic)
        {
            int dirBase = optHeaderOffset + ((magic == 0x20B) ? 112 : 96);
            if (BitConverter.ToUInt32(all, dirBase - 4) <= 6) return 0;
            uint debugRva = BitConverter.ToUInt32(all, dirBase + 6 * 8);
            uint debugSize = BitConverter.ToUInt32(all, dirBase + 6 * 8 + 4);
            int sections = BitConverter.ToUInt16(all, e_lfanew + 6);
            int secBase = optHeaderOffset + BitConverter.ToUInt16(all, e_lfanew + 20);
            int debugOff = -1;
            for (int s = 0; s < sections; s++)
            {
                int sh = secBase + s * 40;
                uint va = BitConverter.ToUInt32(all, sh + 12);
                uint rawSize = BitConverter.ToUInt32(all, sh + 16);
                uint rawPtr = BitConverter.ToUInt32(all, sh + 20);
                if (debugRva >= va && debugRva - va < rawSize) { debugOff = (int)(rawPtr + (debugRva - va)); break; }
            }
            if (debugOff < 0) return 0;
            for (uint i = 0; i + 28 <= debugSize; i += 28)
            {
                int entry = debugOff + (int)i;
                if (BitConverter.ToUInt32(all, entry + 12) != 20) continue;
                if (BitConverter.ToUInt32(all, entry + 16) < 4) return 0;
                return BitConverter.ToUInt32(all, (int)BitConverter.ToUInt32(all, entry + 24));
            }
            return 0;
        }

        /// <summary>
        /// Lightweight check of the host's runtimeconfig.json TFM, e.g. "tfm": "net9.0-windows10.0.26100.0".
        /// Returns true if the major TFM version is 9 or higher (covers net9.0-*, net10.0-*, etc.).
        /// </summary>
        private static bool JsonTfmIsNet9OrHigher(string json)
        {
            if (string.IsNullOrEmpty(json)) return false;
            // This is a plain text scan, not a JSON parse. It takes the first "tfm" anywhere in
            // the file, and escaped quotes are not handled.
            int tfmIdx = json.IndexOf("\"tfm\"", StringComparison.Ordinal);
            if (tfmIdx < 0) return false;
            int colonIdx = json.IndexOf(':', tfmIdx + 5);
            if (colonIdx < 0) return false;
            int openQuote = json.IndexOf('"', colonIdx + 1);
            if (openQuote < 0) return false;
            int closeQuote = json.IndexOf('"', openQuote + 1);
            if (closeQuote < 0) return false;
            string tfm = json.Substring(openQuote + 1, closeQuote - openQuote - 1);
            // tfm like "net8.0-windows..." or "net9.0"
            if (!tfm.StartsWith("net", StringComparison.Ordinal)) return false;
            string rest = tfm.Substring(3);
            //"9.0-windows10.0.26100.0"
            int dotIdx = rest.IndexOf('.');
            // "9"
            if (dotIdx > 0) rest = rest.Substring(0, dotIdx);
            if (!int.TryParse(rest, out int major)) return false;
            return major >= 9;
        }
    }
}
