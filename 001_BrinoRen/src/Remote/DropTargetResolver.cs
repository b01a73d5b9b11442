using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using BrinoRen.Unattended;

namespace BrinoRen.Remote;

/// <summary>
/// The folder whose file view lies under a screen point, used as the
/// target of a drop.
///
/// The root window under the point is looked up; if its class is one of
/// the shell's folder-view classes and the process is not the service
/// agent, the shell's open folder windows are asked (on an STA thread,
/// as shell COM needs it) for the one with that handle. Any failure or
/// timeout degrades to the Desktop folder.
/// </summary>
internal static class DropTargetResolver
{
    // Win32 GetAncestor: retrieve the root window.
    private const uint GA_ROOT = 2;

    public static string Resolve(Point b)
    {
        // Read before the try so the fallback never depends on the lookup succeeding.
        string desktop = UserFolders.Desktop;
        try
        {
            NativeMethods.POINT point = new() { X = b.X, Y = b.Y };
            nint window = NativeMethods.A(point);
            // A child control under the point is walked up to its top-level window, because the
            // shell's window list holds only top-level handles.
            nint root = window == nint.Zero ? nint.Zero : NativeMethods.a(window, GA_ROOT);

            // Only roots of the two shell window classes are looked up
            // among the shell's folder windows.
            string className = root == nint.Zero ? jc.rz.e() : GetClassName(root);
            // The service agent skips the shell lookup and always gets the Desktop.
            if ((className == jc.rz.dK() || className == jc.rz.dk()) && !AppMode.IsServiceAgent)
            {
                // A hung shell call costs at most the five-second join, after which the Desktop is
                // used.
                string folder = RunOnSta(new Func<string>(() => FindShellFolder(root)));
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder)) return folder;
            }
        }
        catch (Exception)
        {
        }
        // Every failure, including exceptions rethrown from the STA thread, ends here.
        return desktop;
    }
    private static unsafe string GetClassName(nint window)
    {
        // Window class names fit in 256 characters.
        char* pszBuf = stackalloc char[256];
        int length = NativeMethods.A(window, pszBuf, 256);
        if (length <= 0) return jc.rz.e();
        return new string(pszBuf, 0, length);
    }
    private static string? FindShellFolder(nint root)
    {
        Type? shellType = Type.GetTypeFromProgID(jc.rz.dL());
        if (shellType == null) return null;
        object? shell = Activator.CreateInstance(shellType);
        if (shell == null) return null;
        IEnumerable windows = (IEnumerable)InvokeMember(shell, jc.rz.dl(), BindingFlags.InvokeMethod)!;
        foreach (object? item in windows)
        {
            if (item != null)
            {
                // The handle comes back as a boxed integer; widening to long fits it before it is
                // compared with the root.
                IntPtr windowHandle = new(Convert.ToInt64(InvokeMember(item, jc.rz.dM(), BindingFlags.GetProperty)));
                if (windowHandle == root)
                {
                    object? document = InvokeMember(item, jc.rz.dm(), BindingFlags.GetProperty);
                    object? folder = document == null ? null : InvokeMember(document, jc.rz.dN(), BindingFlags.GetProperty);
                    object? self = folder == null ? null : InvokeMember(folder, jc.rz.dn(), BindingFlags.GetProperty);
                    string? path = (string?)(self == null ? null : InvokeMember(self, jc.rz.dO(), BindingFlags.GetProperty));
                    // A window whose folder has no filesystem path is passed over, and the search
                    // continues.
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) return path;
                }
            }
        }
        return null;
    }

    private static object? InvokeMember(object target, string name, BindingFlags kind) =>
        target.GetType().InvokeMember(name, kind, null, target, null);

    private static T RunOnSta<T>(Func<T> function)
    {
        StaCall<T> call = new()
        {
            function = function,
            result = default(T),
            error = null
        };
        Thread thread = new(call.Run) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // On timeout the thread is left running and its result is discarded; default maps to null,
        // which becomes the Desktop.
        if (!thread.Join(TimeSpan.FromSeconds(5.0))) return default(T)!;
        // An exception from the worker is rethrown on the caller, where Resolve's catch handles
        // it.
        if (call.error != null) throw call.error;
        return call.result!;
    }

    private sealed class StaCall<T>
    {
        public T? result;
        public Func<T> function = null!;
        public Exception? error;

        internal void Run()
        {
            try
            {
                result = function.Invoke();
            }
            catch (Exception ex)
            {
                error = ex;
            }
        }
    }
}
