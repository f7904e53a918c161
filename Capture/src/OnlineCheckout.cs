using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

/// <summary>Starts and checks a web checkout for this computer using the endpoint embedded in the assembly.</summary>
sealed class OnlineCheckout {
    const string RegistryPath = @"Software\Capture\License";
    readonly Uri endpoint;
    readonly string device;
    sealed class CheckoutClient : WebClient {
        protected override WebRequest GetWebRequest(Uri address) {
            var request = (HttpWebRequest)base.GetWebRequest(address);
            // Redirects are refused so the request cannot be moved to another host.
            request.AllowAutoRedirect = false;
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            return request;
        }
    }

    /// <summary>Reads the checkout endpoint embedded in the assembly.</summary>
    public OnlineCheckout(string device) {
        this.device = device;
        using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Capture.CheckoutEndpoint"))) {
            Uri result;
            // Plain HTTP is accepted only for a loopback server; any other endpoint leaves
            // Available false.
            if (Uri.TryCreate(reader.ReadToEnd().Trim().TrimEnd('/') + "/", UriKind.Absolute, out result) &&
                (result.Scheme == "https" || (result.Scheme == "http" && result.Host == "127.0.0.1")))
                endpoint = result;
        }
    }

    /// <summary>Gets a value indicating whether a server endpoint is available.</summary>
    public bool Available {get { return endpoint != null; }}

    /// <summary>Gets a value indicating whether this computer already created an order.</summary>
    public bool HasOrder {get { return ReadToken().Length != 0; }}
    string ReadToken() {
        using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath)) return key == null ? "" : key.GetValue("CheckoutToken", "").ToString();
    }

    /// <summary>Removes the checkout token stored on this computer.</summary>
    public void Clear() { using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath)) key.DeleteValue("CheckoutToken", false); }
    static async Task<string> Send(Uri endpoint, string device, string action, string token) {
        using (var client = new CheckoutClient()) {
            var values = new System.Collections.Specialized.NameValueCollection {{"device", device}, {"token", token}};
            var upload = client.UploadValuesTaskAsync(new Uri(endpoint, "v1/" + action), values);
            // The extra delay bounds the whole upload, since the request timeouts do not limit the
            // asynchronous call.
            if (await Task.WhenAny(upload, Task.Delay(12000)) != upload) {
                client.CancelAsync();
                throw new TimeoutException("Online checkout timed out.");
            }
            return Encoding.UTF8.GetString(await upload).Trim();
        }
    }

    /// <summary>Validates the link provided by the server before the caller opens it.</summary>
    public static Uri CheckoutLink(string address) {
        Uri result;
        // Only a default-port HTTPS Stripe checkout address without user info is returned for
        // opening in the browser.
        if (!Uri.TryCreate(address, UriKind.Absolute, out result) || result.Scheme != "https" ||
            result.Host != "checkout.stripe.com" || !result.IsDefaultPort || result.UserInfo.Length != 0)
            throw new InvalidDataException("The payment link returned by the server is invalid.");
        return result;
    }

    /// <summary>Starts the web checkout and opens the returned payment page.</summary>
    public async Task Open() {
        string token = ReadToken();
        // A token is created once and reused, so repeated purchases from this user resume the same
        // order.
        if (token.Length == 0) {
            var data = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            // 32 random bytes become 64 lowercase hex characters.
            token = BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath)) key.SetValue("CheckoutToken", token);
        }
        string link = await Send(endpoint, device, "start", token);
        // These server replies mean no payment page is needed, so nothing is opened.
        if (link == "expired" || link == "paid") return;
        Process.Start(CheckoutLink(link).AbsoluteUri);
    }

    /// <summary>Checks the paid state using the token stored on this computer only.</summary>
    public async Task<string> Status() {
        string token = ReadToken();
        // Without a stored token no request is made and the order is reported as pending.
        return token.Length == 0 ? "pending" : await Send(endpoint, device, "status", token);
    }
}
