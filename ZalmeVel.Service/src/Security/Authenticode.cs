using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace ZalmeVel.Service.Security;

/// <summary>
/// Update-channel safety: a file passes only after Windows has said the Authenticode signature is valid AND the certificate carries the expected organisation.
/// </summary>
public static class Authenticode
{
    public const string ExpectedOrganisation = "Cyvanex Technologies Private Limited";

    public sealed record Result(bool Signed, bool Valid, string Detail);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO { public uint cbStruct; public string? pcwszFilePath; public nint hFile; public nint pgKnownSubject; }
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct; public nint pPolicyCallbackData; public nint pSIPClientData;
        public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice;
        public nint pFile; public uint dwStateAction; public nint hWVTStateData; public nint pwszURLReference;
        public uint dwProvFlags; public uint dwUIContext; public nint pSignatureSettings;
    }

    public static Result Check(string file)
    {
        // Files without a certificate table are rejected before the Windows check runs.
        if (!HasSignatureBlock(file)) return new(false, false, "not signed");
        // Off Windows, a signed file is never reported as valid.
        if (!OperatingSystem.IsWindows()) return new(true, false, "signature cannot be checked on this OS");
        var hr = Verify(file);
        // Any non-zero result from WinVerifyTrust is a failure. Only 0 lets the publisher check
        // run.
        if (hr != 0) return new(true, false, $"WinVerifyTrust 0x{hr:X8}");
        try
        {
            var cert = X509Certificate.CreateFromSignedFile(file);
            var subject = cert.Subject ?? "";
            // whole-RDN match: the organisation has to be a full O= RDN, so for example 'O=TalvaVio Lab Inc' cannot sneak past a check for 'Cyvanex Technologies Lab'.
            var org = Regex.Match(subject, "(?:^|,\\s*)O=(\"[^\"]*\"|[^,]*)").Groups[1].Value.Trim('"').Trim();
            // Ordinal comparison, so case and spacing must match exactly.
            if (!string.Equals(org, ExpectedOrganisation, StringComparison.Ordinal)) return new(true, false, "publisher is " + subject);
            return new(true, true, subject);
        }
        catch (Exception ex) { return new(true, false, ex.Message); }
    }

    /// <summary>A PE file (MZ and PE headers) whose security data directory points at a non-empty certificate table.
    /// File extensions aside, this is what tells a signed binary apart from any other file the updater folder might contain.</summary>
    public static bool HasSignatureBlock(string file)
    {
        try
        {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs);
            if (fs.Length < 256 || br.ReadUInt16() != 0x5A4D) return false; // MZ
            fs.Position = 60; var pe = br.ReadInt32();
            // The PE header offset must lie inside the file, with room for the headers read after
            // it.
            if (pe <= 0 || pe > fs.Length - 200) return false;
            fs.Position = pe; if (br.ReadUInt32() != 0x00004550) return false; // PE\0\0
            fs.Position = pe + 24; var magic = br.ReadUInt16(); // optional header
            // In a PE32+ optional header the data directories start at offset 112, and in a PE32
            // one at 96. Each entry is 8 bytes, so index 4 is 32 bytes further on.
            var dirOffsetInOptional = magic == 0x020B ? 112 : 96; // PE32+ vs PE32
            var dirPos = pe + 24 + dirOffsetInOptional + 4 * 8; // security data directory index 4
            fs.Position = dirPos; var offset = br.ReadUInt32(); var size = br.ReadUInt32();
            // A zero offset or a zero size means there is no embedded signature.
            return offset > 0 && size != 0;
        }
        catch { return false; }
    }

    private static int Verify(string file)
    {
        // The struct is copied into unmanaged memory because WINTRUST_DATA holds only a pointer to
        // it. The path string is marshalled as part of that copy.
        var fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = file };
        var fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fi, fiPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2, // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = fiPtr, dwStateAction = 0, dwProvFlags = 0,
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // Passing -1 as the window handle means no UI window is used.
            return WinVerifyTrust(nint.Zero - 1, action, ref data); // INVALID_HANDLE_VALUE
        }
        finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fiPtr); Marshal.FreeHGlobal(fiPtr); }
    }
}
