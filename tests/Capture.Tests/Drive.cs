using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Reaches the programs as they join themselves: processes through the Windows stand-in, private
/// members by reflection where no public way exists, and menu items by their text.
/// </summary>
static class Drive
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Drive).Assembly.Location), "..", "..", ".."));

    /// <summary>Starts a program through the stand-in, with its standard output redirected.</summary>
    public static Process Start(string program, string arguments, string home = null)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs/windows/bin/WindowsHost.exe") + "\" \"" + Path.Combine(Root, program) + "\" " + arguments)
        { UseShellExecute = false, RedirectStandardOutput = true };
        if (home != null) info.EnvironmentVariables["HOME"] = home;
        return Process.Start(info);
    }

    /// <summary>Runs a program through the stand-in; returns its exit code and standard output.</summary>
    public static Tuple<int, string> Run(string program, string arguments, string home = null)
    {
        using (Process process = Start(program, arguments, home))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, output);
        }
    }

    public static string NewHome() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName; }

    /// <summary>Runs a Linux tool, such as xdotool on the display; returns its exit code.</summary>
    public static int Tool(string file, string arguments)
    {
        using (Process tool = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
        {
            tool.WaitForExit();
            return tool.ExitCode;
        }
    }

    public static T Get<T>(object owner, string field)
    {
        return (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    public static object Call(object owner, string method, params object[] arguments)
    {
        for (Type type = owner.GetType(); type != null; type = type.BaseType)
        {
            MethodInfo found = type.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                .FirstOrDefault(candidate => candidate.Name == method && candidate.GetParameters().Length == arguments.Length);
            if (found != null) return found.Invoke(owner, arguments);
        }
        throw new MissingMethodException(owner.GetType().Name, method);
    }

    public static bool Key(Form form, Keys key)
    {
        Message message = new Message();
        return (bool)Call(form, "ProcessCmdKey", message, key);
    }

    public static ToolStripItem Item(CaptureHost host, string text)
    {
        return Get<ContextMenuStrip>(host, "menu").Items.Cast<ToolStripItem>().First(item => item.Text.StartsWith(text));
    }

    /// <summary>Runs an action from this thread's message loop once it turns, such as a modal dialog's.</summary>
    public static void Soon(Action action)
    {
        var timer = new Timer { Interval = 50 };
        timer.Tick += delegate { timer.Dispose(); action(); };
        timer.Start();
    }

    public static Pinned OpenPin() { return Application.OpenForms.OfType<Pinned>().LastOrDefault(); }

    public static void CloseForms() { foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose(); }

    /// <summary>Puts text on the X clipboard from another client, so it holds no image.</summary>
    public static void ClipboardText() { Tool("bash", "-c \"printf text | xclip -selection clipboard\""); }

    public static Bitmap Filled(int width, int height, Color color)
    {
        Bitmap bitmap = new Bitmap(width, height);
        using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
        return bitmap;
    }
}
