// Stand-in for the Windows host, for running Capture and CaptureSetup under Mono on Linux. It plays
// what Windows provides and adds nothing to the programs: user32/gdi32 entry points (win32.c),
// WM_HOTKEY for a pressed hotkey, message-only windows, named mutexes seen by every process of the
// user, Application.ExecutablePath, COM's WScript.Shell shortcut, the Start menu folder, the image
// clipboard (through xclip), starting other .exe files, PowerShell (powershell.exe beside this
// file) and the machine id. It touches no trial or activation state.
// Usage: mono WindowsHost.exe PROGRAM.exe [args...]
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using HarmonyLib;
using Microsoft.Win32;

static class WindowsHost
{
    [DllImport("__Internal")]
    static extern void mono_dllmap_insert(IntPtr image, string dll, string func, string targetDll, string targetFunc);
    [DllImport("__Internal")]
    static extern int mono_runtime_set_main_args(int count, string[] values);
    [DllImport("win32")]
    static extern bool WaitHotkey(out IntPtr window, out int id);
    [DllImport("libc")]
    static extern int open(string path, int flags, int mode);
    [DllImport("libc")]
    static extern int flock(int file, int operation);
    [DllImport("libc")]
    static extern int close(int file);

    static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

    static int Main(string[] args)
    {
        string native = Path.Combine(Here, "libwin32.so");
        foreach (string name in new[] { "RegisterHotKey", "UnregisterHotKey", "GetCursorInfo", "GetIconInfo", "DrawIconEx", "GetUpdateRgn", "SetProcessDpiAwarenessContext" })
            mono_dllmap_insert(IntPtr.Zero, "user32.dll", name, native, name);
        foreach (string name in new[] { "CreateRectRgn", "DeleteObject", "GetObjectW" })
            mono_dllmap_insert(IntPtr.Zero, "gdi32.dll", name, native, name);
        mono_dllmap_insert(IntPtr.Zero, "win32", "WaitHotkey", native, "WaitHotkey");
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
        harmony.Patch(AccessTools.Constructor(typeof(Mutex), new[] { typeof(bool), typeof(string), typeof(bool).MakeByRefType() }), null, new HarmonyMethod(typeof(WindowsHost), nameof(NewMutex)));
        harmony.Patch(AccessTools.Method(typeof(Mutex), "TryOpenExisting", new[] { typeof(string), typeof(Mutex).MakeByRefType() }), new HarmonyMethod(typeof(WindowsHost), nameof(TryOpenExisting)));
        new Thread(PostHotkeys) { IsBackground = true }.Start();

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

    /// <summary>Windows posts WM_HOTKEY (0x0312, wParam = id) to the window that registered the pressed hotkey.</summary>
    static void PostHotkeys()
    {
        Assembly forms = typeof(Form).Assembly;
        Type message = forms.GetType("System.Windows.Forms.Msg");
        MethodInfo post = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("PostMessage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
            null, new[] { typeof(IntPtr), message, typeof(IntPtr), typeof(IntPtr) }, null);
        object hotkey = Enum.ToObject(message, 0x0312);
        IntPtr window; int id;
        for (;;) if (WaitHotkey(out window, out id)) post.Invoke(null, new object[] { window, hotkey, new IntPtr(id), IntPtr.Zero });
    }

    /// <summary>
    /// Windows shows a named mutex to every process of the session, Mono only inside one process;
    /// so the process that creates one also holds a lock file for the name while it lives.
    /// </summary>
    static void NewMutex(string name, ref bool createdNew)
    {
        int file = createdNew && name != null ? MutexFile(name) : -1;
        // 6 is LOCK_EX | LOCK_NB: another process holds the name.
        if (file >= 0 && flock(file, 6) != 0) { close(file); createdNew = false; }
    }

    static bool TryOpenExisting(string name, ref Mutex result, ref bool __result)
    {
        int file = MutexFile(name);
        __result = file >= 0 && flock(file, 6) != 0;
        if (file >= 0) close(file);
        result = __result ? new Mutex() : null;
        return false;
    }

    /// <summary>The name's lock file under HOME, closed in child processes (O_RDWR | O_CREAT | O_CLOEXEC).</summary>
    static int MutexFile(string name)
    {
        string folder = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".windows-host", "mutex")).FullName;
        return open(Path.Combine(folder, name.Replace('\\', '_').Replace('/', '_')), 0x80042, 0x180);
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
