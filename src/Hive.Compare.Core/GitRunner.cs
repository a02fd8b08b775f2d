using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Hive.Compare.Core;

/// <summary>
/// Runs git as a subprocess and captures output. <c>git</c> is the only engine dependency.
/// </summary>
public sealed class GitRunner
{
    public GitRunner(string repoPath) => RepoPath = repoPath;

    public string RepoPath { get; }

    /// <summary>
    /// git.exe, resolved once and memoised. If it is not found,
    /// <see cref="GitNotFoundException"/> carries the error shown to the user.
    /// </summary>
    private static readonly object GitLock = new object();
    /// <summary>
    /// This stays null after a failed search, so every later call searches again and throws again
    /// until git is found.
    /// </summary>
    private static string? _gitExe;
    private static string GitExe
    {
        get
        {
            // The lock makes concurrent first calls search only once.
            lock (GitLock)
            {
                if (_gitExe is null)
                    _gitExe = FindGit() ?? throw new GitNotFoundException(
                        "Hive Compare needs Git for Windows to read repositories, and git.exe was not found. Install Git for Windows from https://git-scm.com/download/win, then open the repository again.");
                return _gitExe;
            }
        }
    }

    /// <summary>
    /// Finds git.exe: PATH first, then the standard install locations so Hive works when launched from Explorer without a shell environment.
    /// </summary>
    internal static string? FindGit()
    {
        var name = OperatingSystem.IsWindows() ? "git.exe" : "git";
        // Quotes around entries are stripped, and only fully qualified directories are kept, so a
        // relative entry never resolves against the working directory.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim().Trim('"'))
            .Where(Path.IsPathFullyQualified)
            .ToList();
        if (OperatingSystem.IsWindows())
        {
            // These fallbacks are appended after PATH, so a git found on PATH always wins.
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "cmd"));
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git", "cmd"));
        }
        // A directory for which Path.Combine or File.Exists throws ArgumentException is skipped.
        foreach (var d in dirs)
            try
            {
                var exe = Path.Combine(d, name);
                if (File.Exists(exe)) return exe;
            }
            catch (ArgumentException) { /* a malformed PATH entry */ }
        return null;
    }

    // core.quotepath=false makes git emit raw UTF-8 paths instead of C-quoted octal escapes; colour, signatures and log following are switched off so output parses as plain data.
    private static readonly string[] ConfigOverrides =
        { "-c", "core.quotepath=false", "-c", "color.ui=false", "-c", "log.showSignature=false", "-c", "log.follow=false" };

    // Repository-selection env overrides that could redirect git to another repository or object store; removed before every run.
    private static readonly string[] RepoEnvironment = { "GIT_DIR", "GIT_WORK_TREE", "GIT_INDEX_FILE", "GIT_OBJECT_DIRECTORY", "GIT_ALTERNATE_OBJECT_DIRECTORIES", "GIT_NAMESPACE" };

    /// <summary>
    /// Runs <c>git args</c> in the repository, wrapped in <see cref="GitException"/> on failure or when git is absent.
    /// </summary>
    public string Run(params string[] args)
    {
        // Checking the folder first gives a clear message instead of a process start failure about
        // the working directory.
        if (!Directory.Exists(RepoPath))
            throw new GitException("The folder " + RepoPath + " does not exist. It may have been moved or deleted, or its disk is not connected.");
        var psi = new ProcessStartInfo
        {
            FileName = GitExe,
            WorkingDirectory = RepoPath,
            RedirectStandardInput = true,  // nobody reads git's stdin; left connected, a command that would prompt blocks the process forever
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,         // no console window flashes per git invocation
            // Git emits UTF-8 by default; decode it as UTF-8 rather than the OS ANSI code page.
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // Config overrides come first. args and RepoPath travel as an argv list, never through a shell or string concatenation.
        foreach (var o in ConfigOverrides) psi.ArgumentList.Add(o);
        // "-c" and "-C" are global options and must come before the git subcommand in args.
        psi.ArgumentList.Add("-C");
        psi.ArgumentList.Add(RepoPath);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var v in RepoEnvironment) psi.Environment.Remove(v);
        // With this set, git fails rather than asking for credentials.
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        // A read must not take optional locks on the repository.
        psi.Environment["GIT_OPTIONAL_LOCKS"] = "0";
        // Every pathspec is taken literally, never as a wildcard pattern.
        psi.Environment["GIT_LITERAL_PATHSPECS"] = "1";
        using var p = new Process { StartInfo = psi };
        try { p.Start(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // git could not be started; report that rather than a repository error.
            throw new GitNotFoundException("Hive Compare could not start git (" + GitExe + "): " + e.Message);
        }
        // Closing stdin gives git end-of-input immediately.
        p.StandardInput.Close();
        // Both streams are read concurrently before WaitForExit. If one were read synchronously, a
        // full buffer on the other pipe could block git and hang the wait.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        p.WaitForExit();
        var output = stdout.GetAwaiter().GetResult();
        // On a non-zero exit, stdout is discarded and only the cleaned-up stderr is reported.
        if (p.ExitCode != 0) throw new GitException(GitErrorText.Readable(stderr.GetAwaiter().GetResult(), p.ExitCode));
        return output;
    }

    /// <summary>Runs git and splits its stdout into lines, dropping empties.</summary>
    public string[] Lines(params string[] args) => Run(args).Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();

    /// <summary>Runs git and returns its trimmed stdout.</summary>
    public string Trimmed(params string[] args) => Run(args).Trim();

    /// <summary>
    /// Whether RepoPath is inside a git worktree, false on "not a repository", rethrows a GitNotFoundException when git could not even start.
    /// </summary>
    public bool IsRepo()
    {
        // Any git failure other than a missing git counts as "not a repository".
        try { return Trimmed("rev-parse", "--is-inside-work-tree") == "true"; }
        catch (GitNotFoundException) { throw; }
        catch (GitException) { return false; }
    }
}
