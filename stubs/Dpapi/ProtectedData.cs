// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist on
// Linux. It is compiled only into the Linux test build; the Windows program uses the real one from
// its framework. It does the real work: AES-GCM under a random per-user key kept in a file under the
// user's profile folder (made on first use), with the optional entropy bound as associated data, so
// an altered blob, or one opened with other entropy, throws CryptographicException as DPAPI does.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine,
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static readonly object KeyLock = new();

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var blob = new byte[NonceSize + TagSize + userData.Length];
            using (var aes = new AesGcm(Key(), TagSize))
                aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
            nonce.CopyTo(blob, 0);
            return blob;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is invalid.");
            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(Key(), TagSize))
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            return plain;
        }

        private static byte[] Key()
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dpapi-standin", "user.key");
            lock (KeyLock)
            {
                if (File.Exists(file)) return File.ReadAllBytes(file);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                var key = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(file, key);
                return key;
            }
        }
    }
}
