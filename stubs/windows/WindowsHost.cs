// Stand-in for the Windows host, for running Capture and CaptureSetup under Mono on Linux. It plays
// what Windows provides and adds nothing to the programs: user32/gdi32 entry points (win32.c),
// message-only windows, Application.ExecutablePath, COM's WScript.Shell shortcut, the Start menu
// folder, the image clipboard (through xclip), starting other .exe files, PowerShell
// (powershell.exe beside this file) and the machine id. It touches no trial or activation state.
// Usage: mono WindowsHost.exe PROGRAM.exe [args...]
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using HarmonyLib;
using Microsoft.Win32;

static class WindowsHost
{
    [DllImport("__Internal")]
    static extern void mono_dllmap_insert(IntPtr image, string dll, string func, string targetDll, string targetFunc);
    [DllImport("__Internal")]
    static extern int mono_runtime_set_main_args(int count, string[] values);

    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    static int Main(string[] args)
    {
        string native = Path.Combine(Here, "libwin32.so");
        foreach (string name in new[] { "RegisterHotKey", "UnregisterHotKey", "GetCursorInfo", "GetIconInfo", "DrawIconEx", "GetUpdateRgn", "SetProcessDpiAwarenessContext" })
            mono_dllmap_insert(IntPtr.Zero, "user32.dll", name, native, name);
        foreach (string name in new[] { "CreateRectRgn", "DeleteObject", "GetObjectW" })
            mono_dllmap_insert(IntPtr.Zero, "gdi32.dll", name, native, name);
        // Mono takes Application.ExecutablePath from the first command-line argument.
        string[] main = (string[])args.Clone();
        main[0] = Path.GetFullPath(args[0]);
        mono_runtime_set_main_args(main.Length, main);
        Environment.SetEnvironmentVariable("PATH", Here.TrimEnd('/') + ":" + Environment.GetEnvironmentVariable("PATH"));
        WriteMachineGuid();

        var harmony = new Harmony("capture.stubs.windows");
        harmony.Patch(AccessTools.Method(typeof(NativeWindow), "CreateHandle"), new HarmonyMethod(typeof(WindowsHost), nameof(CreateHandle)));
        harmony.Patch(AccessTools.Method("System.Windows.Forms.Control+ControlNativeWindow:ControlFromHandle"), new HarmonyMethod(typeof(WindowsHost), nameof(ControlFromHandle)));
        harmony.Patch(AccessTools.Method(typeof(Type), "GetTypeFromProgID", new[] { typeof(string) }), new HarmonyMethod(typeof(WindowsHost), nameof(GetTypeFromProgID)));
        harmony.Patch(AccessTools.Method(typeof(Environment), "GetFolderPath", new[] { typeof(Environment.SpecialFolder) }), null, new HarmonyMethod(typeof(WindowsHost), nameof(GetFolderPath)));
        harmony.Patch(AccessTools.Method(typeof(Clipboard), "SetDataObjectImpl"), new HarmonyMethod(typeof(WindowsHost), nameof(SetDataObject)));
        harmony.Patch(AccessTools.Method(typeof(Clipboard), "GetImage"), new HarmonyMethod(typeof(WindowsHost), nameof(GetImage)));
        harmony.Patch(AccessTools.Method(typeof(Process), "Start", Type.EmptyTypes), new HarmonyMethod(typeof(WindowsHost), nameof(Start)));

        MethodInfo entry = Assembly.LoadFrom(main[0]).EntryPoint;
        string[] programArgs = new string[args.Length - 1];
        Array.Copy(args, 1, programArgs, 0, programArgs.Length);
        try
        {
            object result = entry.Invoke(null, entry.GetParameters().Length == 0 ? null : new object[] { programArgs });
            return result is int ? (int)result : Environment.ExitCode;
        }
        catch (TargetInvocationException error)
        {
            ExceptionDispatchInfo.Capture(error.InnerException).Throw();
            throw;
        }
    }

    /// <summary>Windows keeps the machine id in the registry; here it comes from /etc/machine-id.</summary>
    static void WriteMachineGuid()
    {
        if (!File.Exists("/etc/machine-id")) return;
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            if (key.GetValue("MachineGuid") == null)
                key.SetValue("MachineGuid", new Guid(File.ReadAllText("/etc/machine-id").Trim()).ToString());
    }

    /// <summary>A message-only parent (-3) becomes a hidden top-level window, Mono's nearest kind.</summary>
    static void CreateHandle(object[] __args)
    {
        CreateParams parameters = (CreateParams)__args[0];
        if (parameters.Parent == new IntPtr(-3)) parameters.Parent = IntPtr.Zero;
        if (parameters.Caption == null) parameters.Caption = "";
    }

    /// <summary>Mono takes every window for a control's when it destroys one; a plain one has no control.</summary>
    static bool ControlFromHandle(object[] __args, ref Control __result)
    {
        NativeWindow window = NativeWindow.FromHandle((IntPtr)__args[0]);
        if (window == null || window.GetType().Name == "ControlNativeWindow") return true;
        __result = null;
        return false;
    }

    static bool GetTypeFromProgID(object[] __args, ref Type __result)
    {
        if ((string)__args[0] != "WScript.Shell") return true;
        __result = typeof(Shell);
        return false;
    }

    /// <summary>Mono has no Start menu folder; Windows keeps it under the roaming application data.</summary>
    static void GetFolderPath(object[] __args, ref string __result)
    {
        if ((Environment.SpecialFolder)__args[0] != Environment.SpecialFolder.Programs || __result.Length != 0) return;
        __result = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
        Directory.CreateDirectory(__result);
    }

    /// <summary>Images go to the X clipboard as image/png; everything else stays with Mono.</summary>
    static bool SetDataObject(object[] __args)
    {
        Image image = __args[0] as Image;
        if (image == null) return true;
        string file = Path.GetTempFileName();
        try
        {
            image.Save(file, ImageFormat.Png);
            // xclip reads the file, then serves the selection from a child of its own.
            using (Process xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -t image/png -i \"" + file + "\"") { UseShellExecute = false }))
                xclip.WaitForExit();
        }
        finally { File.Delete(file); }
        return false;
    }

    static bool GetImage(ref Image __result)
    {
        __result = null;
        MemoryStream targets = Xclip("-t TARGETS"), png;
        if (targets != null && new StreamReader(targets).ReadToEnd().Contains("image/png") && (png = Xclip("-t image/png")) != null)
            using (Image read = Image.FromStream(png)) __result = new Bitmap(read);
        return false;
    }

    /// <summary>
    /// Reads the clipboard; null when xclip fails or gets no answer in 2 seconds (an owner that
    /// does not answer, such as this program's own busy window).
    /// </summary>
    static MemoryStream Xclip(string arguments)
    {
        var info = new ProcessStartInfo("xclip", "-selection clipboard -o " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process xclip = Process.Start(info))
        {
            var output = new MemoryStream();
            var copy = xclip.StandardOutput.BaseStream.CopyToAsync(output);
            if (!xclip.WaitForExit(2000) || !copy.Wait(2000)) { try { xclip.Kill(); } catch (InvalidOperationException) { } return null; }
            output.Position = 0;
            return xclip.ExitCode == 0 ? output : null;
        }
    }

    /// <summary>
    /// A web address opens as the shell would open it, through xdg-open; a .NET .exe that the
    /// program starts runs through this host too.
    /// </summary>
    static void Start(Process __instance)
    {
        ProcessStartInfo info = __instance.StartInfo;
        if (info.UseShellExecute && (info.FileName.StartsWith("https://") || info.FileName.StartsWith("http://")))
        {
            info.Arguments = "\"" + info.FileName + "\"";
            info.FileName = "xdg-open";
            info.UseShellExecute = false;
            return;
        }
        if (!info.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(info.FileName)) return;
        using (FileStream file = File.OpenRead(info.FileName))
            if (file.ReadByte() != 'M' || file.ReadByte() != 'Z') return;
        info.Arguments = "\"" + Path.Combine(Here, "WindowsHost.exe") + "\" \"" + Path.GetFullPath(info.FileName) + "\" " + info.Arguments;
        info.FileName = "mono";
        info.UseShellExecute = false;
    }
}

/// <summary>What COM's WScript.Shell offers Setup: a shortcut written as three text lines.</summary>
public sealed class Shell
{
    public Shortcut CreateShortcut(string path) { return new Shortcut { Path = path }; }
}

public sealed class Shortcut
{
    public string Path, TargetPath, WorkingDirectory, Description;
    public void Save() { File.WriteAllLines(Path, new[] { TargetPath, WorkingDirectory, Description }); }
}
