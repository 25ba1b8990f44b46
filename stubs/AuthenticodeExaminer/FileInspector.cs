// Plain stand-in for the AuthenticodeExaminer package (not served here). It cannot verify
// Authenticode signatures, so it never reports a file as validly signed: a file without a
// certificate table reports NoSignature, any other file NotVerified. A check built on it stays in
// force and never passes.
using System;
using System.IO;

namespace AuthenticodeExaminer
{
    public enum RevocationChecking
    {
        Offline
    }

    public enum SignatureCheckResult
    {
        Valid,
        NoSignature,
        NotVerified
    }

    public class FileInspector
    {
        private readonly string _filePath;

        public FileInspector(string filePath)
        {
            _filePath = filePath;
        }

        public SignatureCheckResult Validate(RevocationChecking revocationChecking)
        {
            using var reader = new BinaryReader(File.OpenRead(_filePath));
            reader.BaseStream.Position = 0x3C;
            var header = reader.ReadInt32();
            reader.BaseStream.Position = header + 24;
            // The certificate table is data directory 4, after the 96 or 112 bytes of the optional header.
            var directories = header + 24 + (reader.ReadUInt16() == 0x20B ? 112 : 96);
            reader.BaseStream.Position = directories + 4 * 8 + 4;
            return reader.ReadUInt32() == 0 ? SignatureCheckResult.NoSignature : SignatureCheckResult.NotVerified;
        }
    }
}
