using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Hive.Compare.Core;

namespace HiveCompare.Win;

/// <summary>
/// The Hive Compare application.
/// </summary>
public partial class App : Application
{
    public const string Title = "Hive Compare, by Fenrerel";

    /// <summary>
    /// Where diagnostics go when no console is attached.
    /// </summary>
    private static string LogFolder => Path.Combine(
        Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
        "HiveCompare");

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Surface unhandled failures. Without this the process dies
        // silently, which makes the app look crashy and gives no route to
        // a fix. The handler shows a message and marks the failure as
        // handled, so the app continues.
        DispatcherUnhandledException += (_, args) =>
        {
            // The log is written before the dialog opens because the message quotes the log's
            // path. When the log cannot be written, the note is left out.
            string? logPath = WriteCrashLog(args.Exception);
            string logNote = logPath == null
                ? ""
                : $" The details were saved to {logPath}.";
            // The message is redacted the same way as the log.
            MessageBox.Show(
                "Something went wrong: "
                + GitErrorText.Sentence(Redaction.Redact(args.Exception.Message))
                + logNote + " Try the action again. If it keeps happening, "
                + "contact Fenrerel through Help > Hive Compare Support.",
                "Hive Compare",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the failure handled keeps the process running, with whatever state the
            // failed action left behind.
            args.Handled = true;
        };
    }

    /// <summary>
    /// Appends the failure to a log under LocalApplicationData, with paths
    /// scrubbed, so a recurring crash leaves something a support message can
    /// quote. Returns the file written, or null if the log itself could not
    /// be opened. Never throws, because it runs inside the crash handler.
    /// </summary>
    private static string? WriteCrashLog(Exception exception)
    {
        // This method runs inside the crash handler, so only the two expected file errors are
        // caught, and both end in null.
        try
        {
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(LogFolder);
            string path = Path.Combine(LogFolder, "crash.log");

            // Keep one run's worth of history rather than letting it grow.
            if (File.Exists(path) && new FileInfo(path).Length > 1_000_000)
            {
                // With overwrite, at most two logs exist: the current one and the last one rotated
                // out once it passed 1,000,000 bytes.
                File.Move(path, Path.Combine(LogFolder, "crash.old.log"), overwrite: true);
            }
            // Each entry has a local-time stamp and ends with a blank line. Paths are redacted
            // before the entry is written.
            File.AppendAllText(path,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] "
                + $"{Redaction.Redact(exception.ToString())}\n\n");
            return path;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            // A read-only profile must not turn the original error into a
            // second crash with no message at all.
            return null;
        }
    }
}
