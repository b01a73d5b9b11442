/*
 * Appends timestamped entries to a per-user log file, and hooks the WinForms, AppDomain and
 * task-scheduler exception events so that crashes are written there. Install can replace the path,
 * subscribes the handlers and logs a start entry. Record takes a lock, rotates the file past 2 MiB
 * and swallows I/O and access errors.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace BrinoRen;

/// <summary>
/// Registrazione dei crash in un file di log dell'utente.
/// </summary>
internal static class CrashLog
    {
    public static string FilePath => _path;

    /// <summary>
    /// Each call subscribes the handlers again, so a second call, SetPath included, logs every
    /// event twice.
    /// </summary>
    public static void Install(string baseDir = null)
        {
        if (baseDir != null)
            {
            // The argument becomes the full file path, not a folder; Record creates its parent
            // directory.
            _path = baseDir;
            }

        // Sends UI-thread exceptions to ThreadException instead of ending the process. WinForms
        // throws if this runs after a window exists.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        Application.ThreadException += (_, e) => Record(jc.rz.GE(), e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Record(jc.rz.Ge(), e.ExceptionObject as Exception);

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Record(jc.rz.GF(), e.Exception);
            e.SetObserved();
        };

        Record(jc.rz.aB(), null);
        }

    /// <summary>Same as <see cref="Install"/>: sets the log path and installs the handlers once at start.</summary>
    public static void SetPath(string path) => Install(path);

    /// <summary>Same as <see cref="Record"/>.</summary>
    public static void Write(string message, Exception exception = null) => Record(message, exception);

    public static void Record(string source, Exception exception)
        {
        try
            {
            // Serializes writers within this process only; the scope is released when the try
            // block ends.
            using var scope = Gate.EnterScope();

            Directory.CreateDirectory(Path.GetDirectoryName(_path));

            var info = new FileInfo(_path);
            // With MaxBytes at 2,097,152, a larger file is moved to one backup name, overwriting
            // the previous backup, and the append below starts a fresh file.
            if (info.Exists && info.Length > MaxBytes)
                {
                File.Move(_path, _path + jc.rz.ab(), overwrite: true);
                }

            using var self = Process.GetCurrentProcess();
            int session = self.SessionId;
            string entry = $"{DateTime.Now:O}  session={session}  user={Environment.UserName}  v={typeof(CrashLog).Assembly.GetName().Version}  {source}"
                         + (exception == null ? jc.rz.e() : $"{Environment.NewLine}{exception}")
                         + Environment.NewLine;

            File.AppendAllText(_path, entry);
            }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

    const long MaxBytes = 2 * 1024 * 1024;

    static readonly Lock Gate = new();
    static string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), jc.rz.z(), jc.rz.ae());
    }
