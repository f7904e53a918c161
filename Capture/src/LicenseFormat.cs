using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// An activation code is the Base64 text of an RSA PKCS#1 v1.5 SHA-256 signature over the UTF-8
/// bytes of the device ID.
/// </summary>
static class LicenseFormat
{
    /// <summary>Reads a public key in the .NET XML form (RSAKeyValue with Modulus and Exponent).</summary>
    public static RSA Open(string publicKey)
    {
        RSA key = RSA.Create();
        try { key.FromXmlString(publicKey); return key; }
        catch { key.Dispose(); throw; }
    }

    /// <summary>
    /// True only when the code is a signature of the device by the key. Text that is not Base64,
    /// or a signature the key cannot check, gives false unless throwOnError asks for the exception.
    /// </summary>
    public static bool Verify(string device, string code, RSA key, bool throwOnError)
    {
        try
        {
            byte[] signature = Convert.FromBase64String(code);
            // A signature is exactly as long as the modulus; any other length, such as an empty
            // code, is refused before the key sees it.
            return signature.Length == (key.KeySize + 7) / 8
                && key.VerifyData(Encoding.UTF8.GetBytes(device), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception error) when (!throwOnError && (error is FormatException || error is CryptographicException)) { return false; }
    }
}
