/*
 * Reads the signer certificate of the signed file named by the first argument and prints the
 * SHA-256 of its TBSCertificate as uppercase hex. Main writes any error message to stderr and sets
 * exit code 1. ExtractTbsCertificate walks the DER header of the raw certificate, and ReadLength
 * advances the shared offset past each length field.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal class Program {
    private static void Main(string[] args) {
        try {
            if (args.Length == 0) {
                throw new Exception("Please supply a filepath.");
            }

            string filepath = args[0];

            if (!File.Exists(filepath)) {
                throw new Exception("Filepath " + filepath + " not found");
            }

            X509Certificate cert = null;

            try {
                cert = X509Certificate.CreateFromSignedFile(filepath);
            } catch (CryptographicException) {
                throw new Exception("Failed to read the X509 certificate. Is the file signed?");
            } catch (Exception e) {
                throw new Exception(e.Message);
            }

            X509Certificate2 cert2 = new X509Certificate2(cert);

            byte[] tbsBytes = ExtractTbsCertificate(cert2.RawData);

            if (tbsBytes == null)
                throw new Exception("Failed to extract TBSCertificate.");

            // BitConverter gives dash-separated uppercase pairs, so removing the dashes leaves 64
            // hex characters.
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(tbsBytes)).Replace("-", "");

            Console.WriteLine(hash);
        } catch (Exception e) {
            Console.Error.WriteLine(e.Message);
            Environment.ExitCode = 1;
        }
    }

    private static byte[] ExtractTbsCertificate(byte[] raw) {
        int offset = 0;

        // Outer SEQUENCE
        if (raw[offset++] != 0x30) return null;
        // Called only to move offset past the outer length, to the first element.
        ReadLength(raw, ref offset);

        // First element: TBSCertificate
        int tbsStart = offset;

        if (raw[offset++] != 0x30) return null;
        int tbsLen = ReadLength(raw, ref offset);

        // Example: a header of 30 82 01 0A gives a header size of 4 and tbsLen 266, so 270 bytes
        // are copied, including the tag and length.
        int totalTbsLength = (offset - tbsStart) + tbsLen;
        byte[] tbsCert = new byte[totalTbsLength];

        Buffer.BlockCopy(raw, tbsStart, tbsCert, 0, totalTbsLength);
        return tbsCert;
    }

    private static int ReadLength(byte[] data, ref int offset) {
        int len = data[offset++];
        // A first byte below 0x80 is the length itself. Otherwise its low 7 bits count the
        // big-endian length bytes that follow, so 82 01 0A reads 0x010A = 266.
        if (len < 0x80) return len;

        int numBytes = len & 0x7F;
        len = 0;

        for (int i = 0; i < numBytes; i++) {
            len = (len << 8) | data[offset++];
        }

        return len;
    }
}
