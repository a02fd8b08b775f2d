using Hive.Compare.Core;

namespace HiveCompare.Tests;

/// <summary>
/// A real git repository in a temp folder, with its own user.name and user.email.
/// <see cref="Scenario"/> builds the shared history: main (head) and release (base).
/// </summary>
public sealed class TestRepo : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("hive-test-").FullName;

    /// <summary>
    /// Trim drops git's trailing newline, so rev-parse output can be passed straight back as a
    /// commit id.
    /// </summary>
    public string Git(params string[] args) => new GitRunner(Path).Run(args).Trim();

    public void Write(string file, string text)
    {
        var full = System.IO.Path.Combine(Path, file);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    public string Commit(string message)
    {
        // -A also stages deletions, so the git mv in Scenario commits as a rename.
        Git("add", "-A");
        Git("commit", "-q", "-m", message);
        return Git("rev-parse", "HEAD");
    }

    public static TestRepo Init()
    {
        var repo = new TestRepo();
        // Naming the branch keeps it independent of the machine's init.defaultBranch setting.
        repo.Git("init", "-q", "-b", "main");
        // A repository-local identity lets commits succeed without any global git config.
        repo.Git("config", "user.name", "Tess Ter");
        repo.Git("config", "user.email", "tess@example.com");
        return repo;
    }

    /// <summary>
    /// PR 12 ("Merged PR 12: …") changes app.txt and adds a.txt; PR 13 ("Merge pull request #13 from …") adds
    /// b.txt and renames old.txt to renamed.txt; a direct commit adds direct.txt; PR 14 only re-indents
    /// style.css; Hotfix is cherry-picked to release; release alone adds release.txt.
    /// </summary>
    public static TestRepo Scenario()
    {
        var repo = Init();
        repo.Write("app.txt", "one\ntwo\nthree\n");
        repo.Write("style.css", "a {\n  color: red;\n}\n");
        repo.Write("old.txt", "moved\nbut\nnot\nchanged\n");
        repo.Commit("Initial");
        // release forks at Initial and never receives main's merges.
        repo.Git("branch", "release");

        repo.Git("checkout", "-q", "-b", "feature/a");
        repo.Write("app.txt", "one\ntwo\nthree\nfour\n");
        repo.Write("a.txt", "feature a\n");
        repo.Commit("Add feature A");
        repo.Git("checkout", "-q", "main");
        // --no-ff forces a merge commit even where a fast-forward was possible, so the PR message
        // exists in history.
        repo.Git("merge", "-q", "--no-ff", "-m", "Merged PR 12: Add feature A", "feature/a");

        repo.Git("checkout", "-q", "-b", "feature/b");
        repo.Write("b.txt", "feature b\n");
        repo.Git("mv", "old.txt", "renamed.txt");
        repo.Commit("Add feature B");
        repo.Git("checkout", "-q", "main");
        repo.Git("merge", "-q", "--no-ff", "-m", "Merge pull request #13 from org/feature-b", "feature/b");

        repo.Write("direct.txt", "direct\n");
        repo.Commit("Direct fix");
        repo.Git("checkout", "-q", "-b", "chore/css");
        repo.Write("style.css", "a {\n    color: red;\n}\n");
        repo.Commit("Reformat style");
        repo.Git("checkout", "-q", "main");
        repo.Git("merge", "-q", "--no-ff", "-m", "Merged PR 14: Reformat style", "chore/css");
        repo.Write("hotfix.txt", "hotfix\n");
        var hotfix = repo.Commit("Hotfix");

        repo.Git("checkout", "-q", "release");
        // The cherry-pick gives release the same change under a different commit id.
        repo.Git("cherry-pick", hotfix);
        repo.Write("release.txt", "release only\n");
        repo.Commit("Release notes");
        repo.Git("checkout", "-q", "main");
        return repo;
    }

    /// <summary>A clone of <paramref name="source"/>, bare or with origin/… branches.</summary>
    public static TestRepo Clone(string source, bool bare = false)
    {
        var clone = new TestRepo();
        // "." clones into the fresh, empty temp folder itself.
        clone.Git(bare ? ["clone", "-q", "--bare", source, "."] : ["clone", "-q", source, "."]);
        return clone;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); }
        catch (IOException) { }
    }
}
