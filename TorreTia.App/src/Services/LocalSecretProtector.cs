/*
 * Protect encrypts a UTF-8 string with per-user DPAPI and fixed extra entropy, returning the
 * prefix plus Base64; TryUnprotect reverses it, passes unprefixed values through as plaintext, and
 * reports through wasProtected whether decryption was needed. Temporary byte buffers are zeroed
 * once used.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TorreTia.App.Services;

/// <summary>
/// Protects settings-file credentials at rest without breaking plaintext users.
/// Uses per-user DPAPI.
/// </summary>
[System.Reflection.Obfuscation(Feature = "apply to member * when method or constructor: code control flow obfuscation", Exclude = false)]
public static class LocalSecretProtector
{
    /// <summary>
    /// TryUnprotect tells stored ciphertext from plaintext by this exact prefix, compared
    /// ordinally.
    /// </summary>
    private const string Prefix = "dpapi:v1:";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TorreTia Local Secrets v1");

    public static string Protect(string? value)
    {
        // Null or empty input stays empty rather than becoming a prefixed value, so it later reads
        // back with wasProtected false.
        if (string.IsNullOrEmpty(value)) return string.Empty;

        var bytes = Encoding.UTF8.GetBytes(value);
        try
        {
            var encrypted = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
            try { return Prefix + Convert.ToBase64String(encrypted); }
            finally { CryptographicOperations.ZeroMemory(encrypted); }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public static bool TryUnprotect(string? storedValue, out string plaintext, out bool wasProtected)
    {
        plaintext = string.Empty;
        wasProtected = false;
        if (string.IsNullOrEmpty(storedValue)) return true;
        if (!storedValue.StartsWith(Prefix, StringComparison.Ordinal))
        {
            plaintext = storedValue; // pre-DPAPI settings
            return true;
        }
        // Set before decoding, so a false return still tells the caller the stored value carried
        // the protected prefix.
        wasProtected = true;
        try
        {
            var encrypted = Convert.FromBase64String(storedValue[Prefix.Length..]);
            try
            {
                var decrypted = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    plaintext = Encoding.UTF8.GetString(decrypted);
                    return true;
                }
                finally { CryptographicOperations.ZeroMemory(decrypted); }
            }
            finally { CryptographicOperations.ZeroMemory(encrypted); }
        }
        catch (CryptographicException)
        {
            return false; // fail closed; never invent credentials
        }
        catch (FormatException)
        {
            // Malformed Base64 after the prefix fails the same way as a decryption error, leaving
            // plaintext empty.
            return false;
        }
    }
}
