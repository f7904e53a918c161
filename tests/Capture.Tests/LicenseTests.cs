/*
 * Tests signing and checking of activation codes, the trial status and the online checkout. A code
 * is an RSA SHA-256 PKCS#1 signature over the UTF-8 device string, encoded as base64. The checkout
 * test starts a local Python checkout server on port 8787. It restarts that server in the middle
 * of the test to see how an order already under way is reported afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

/// <summary>Activation codes, the trial, and the online checkout against its stand-in.</summary>
public class LicenseTests
{
    /// <summary>
    /// Produces what the tests treat as a valid code: the base64 of key's PKCS#1 SHA-256 signature
    /// over the device text's UTF-8 bytes.
    /// </summary>
    static string Sign(RSA key, string device)
    {
        return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(device), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void LicenseFormatAcceptsOnlyTheKeysSignatureOfTheDevice()
    {
        // Only the public half of seller is handed to LicenseFormat.Open, so Verify sees just the
        // public key, not the key that signed.
        using (var seller = new RSACryptoServiceProvider(2048))
        using (var other = new RSACryptoServiceProvider(2048))
        using (RSA key = LicenseFormat.Open(seller.ToXmlString(false)))
        {
            Assert.True(LicenseFormat.Verify("0123456789ABCDEF0123", Sign(seller, "0123456789ABCDEF0123"), key, false));
            // The device differs only in its last character, and that alone is enough for the
            // signature to be refused.
            Assert.False(LicenseFormat.Verify("0123456789ABCDEF0124", Sign(seller, "0123456789ABCDEF0123"), key, false));
            Assert.False(LicenseFormat.Verify("0123456789ABCDEF0123", Sign(other, "0123456789ABCDEF0123"), key, false));
            // With the last argument false, malformed base64 is simply refused, while the next
            // line shows that true lets the FormatException through.
            Assert.False(LicenseFormat.Verify("0123456789ABCDEF0123", "not base64!", key, false));
            Assert.Throws<FormatException>(() => LicenseFormat.Verify("0123456789ABCDEF0123", "not base64!", key, true));
        }
    }

    [Fact]
    public void TrialRunsAndAnUnsignedCodeIsRefused()
    {
        var licensing = new Licensing();
        bool allowed;
        // A fresh Licensing reports the full seven trial days and allows use.
        Assert.Equal("7-day trial · 7 days left", licensing.Status(out allowed));
        Assert.True(allowed);
        using (var other = new RSACryptoServiceProvider(2048))
            Assert.False(licensing.Activate(" " + Sign(other, licensing.Device) + " "));
        Assert.False(licensing.Activate(""));
        // Neither refusal may leave an Activation value behind in the license key.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Capture\License"))
            Assert.Null(key.GetValue("Activation"));
    }

    static Process Checkout()
    {
        // Starts the checkout server script from the repository root on port 8787.
        Process server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Drive.Root, "stubs/checkout/server.py") + "\" 8787") { UseShellExecute = false });
        // Polls the port until it accepts a connection: up to 51 attempts 100 ms apart, about 5 s,
        // after which the last SocketException propagates.
        for (int attempt = 0; ; attempt++)
            try { using (new TcpClient("127.0.0.1", 8787)) return server; }
            catch (SocketException) { if (attempt == 50) throw; Thread.Sleep(100); }
    }

    [Fact]
    public async Task CheckoutStartsAnOrderThatStaysUnpaid()
    {
        var online = new OnlineCheckout(new Licensing().Device);
        Process server = Checkout();
        try
        {
            // Open must store the checkout token under the license key, and the test expects 64
            // lowercase hex characters.
            await online.Open();
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Capture\License"))
                Assert.Matches(new Regex("^[0-9a-f]{64}$"), (string)key.GetValue("CheckoutToken"));
            Assert.Equal("pending", await online.Status());
            // After the server is replaced by a fresh process, the same token is expected to read
            // as expired rather than pending.
            server.Kill(); server.WaitForExit(); server.Dispose();
            server = Checkout();
            Assert.Equal("expired", await online.Status());
        }
        finally { online.Clear(); server.Kill(); server.WaitForExit(); }
    }
}
