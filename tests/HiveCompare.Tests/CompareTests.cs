/*
 * Checks what GitComparer reports when comparing head main against base release in the scenario
 * repository: which PR each file belongs to, whitespace-only and base-side changes, direct commits
 * on each side, unique versus raw counts, commit detail, branch listing and the refusal of
 * option-like names. One ScenarioFixture builds the repository and runs the comparison once for
 * the whole class, and each test only reads that result.
 */
using Hive.Compare.Core;

namespace HiveCompare.Tests;

public sealed class ScenarioFixture : IDisposable
{
    public ScenarioFixture()
    {
        // Repo's property initializer runs before this constructor body, so the repository already
        // exists here.
        Comparer = new GitComparer(new GitRunner(Repo.Path));
        // Base comes first and head second: the reports name main as the head and release as the
        // base.
        Result = Comparer.Compare("release", "main");
    }

    public TestRepo Repo { get; } = TestRepo.Scenario();
    public GitComparer Comparer { get; }
    public GitCompareResult Result { get; }

    public void Dispose() => Repo.Dispose();
}

public sealed class CompareTests(ScenarioFixture fixture) : IClassFixture<ScenarioFixture>
{
    private readonly GitCompareResult _result = fixture.Result;

    /// <summary>
    /// Single throws if the path is missing or appears twice, so each lookup also checks that there
    /// is exactly one row.
    /// </summary>
    private GitFileDiff File(string path) => _result.FileDiffs.Single(f => f.Path == path);

    [Fact]
    public void FilesAreAttributedToThePrThatMergedThem()
    {
        Assert.Equal(("12", "Add feature A"), (File("app.txt").PrNumber, File("app.txt").PrTitle));
        Assert.Equal("12", File("a.txt").PrNumber);
        Assert.Equal(("13", "org/feature-b"), (File("b.txt").PrNumber, File("b.txt").PrTitle));
        Assert.Equal(("R", "old.txt", "13"), (File("renamed.txt").Change, File("renamed.txt").OldPath, File("renamed.txt").PrNumber));
        // A file from a commit outside any PR has no number and is labelled "(direct commit)".
        Assert.Equal((null, "(direct commit)"), (File("direct.txt").PrNumber, File("direct.txt").PrTitle));
        // Order puts nulls first; the two null groups have no PR number, which is why PrCount
        // below is 3.
        Assert.Equal([null, null, "12", "13", "14"], _result.PrGroups.Select(g => g.PrNumber).Order());
        Assert.Equal(3, _result.PrCount);
    }

    [Fact]
    public void WhitespaceOnlyAndBaseSideChangesAreMarked()
    {
        Assert.Equal((true, "14"), (File("style.css").WhitespaceOnly, File("style.css").PrNumber));
        Assert.False(File("app.txt").WhitespaceOnly);
        Assert.Equal(1, _result.WhitespaceOnlyFileCount);
        Assert.Equal(_result.FileDiffs.Count - 1, _result.RealFileCount);
        // release.txt was changed only on the base side, so it is shown as deleted and marked as a
        // base-side change, not given a PR.
        Assert.Equal(("D", "(base-side change)", null), (File("release.txt").Change, File("release.txt").PrTitle, File("release.txt").PrNumber));
        // The Hotfix change is on both branches, so its file gives no diff row.
        Assert.DoesNotContain(_result.FileDiffs, f => f.Path == "hotfix.txt");
    }

    [Fact]
    public void DirectCommitsAreListedForEachSide()
    {
        Assert.Equal(["Hotfix", "Direct fix"], _result.DirectOnHead.Select(c => c.Subject));
        // Direct commits on the head side carry the head branch's name; those below carry the base
        // branch's name.
        Assert.All(_result.DirectOnHead, c => Assert.Equal("main", c.Branch));
        Assert.Equal(["Release notes", "Hotfix"], _result.DirectOnBase.Select(c => c.Subject));
        Assert.All(_result.DirectOnBase, c => Assert.Equal("release", c.Branch));
    }

    [Fact]
    public void CherryPickedCommitIsNotUniqueAndRawCountsIncludeIt()
    {
        var subjects = _result.UniqueCommits.Select(c => c.Subject).ToArray();
        Assert.DoesNotContain("Hotfix", subjects);
        Assert.Contains("Direct fix", subjects);
        Assert.Equal("PR 12", _result.UniqueCommits.Single(c => c.Subject == "Add feature A").PrLabel);
        Assert.Equal(_result.UniqueCommits.Count, _result.UniqueAhead);
        Assert.Equal(8, _result.AheadRaw);
        Assert.Equal(2, _result.BehindRaw);
        // Raw counts include commits whose changes already exist on the other side, so they are
        // never below the unique count.
        Assert.True(_result.AheadRaw >= _result.UniqueAhead);
    }

    [Fact]
    public void CommitDetailCountsFilesAndLines()
    {
        var sha = fixture.Repo.Git("rev-parse", "feature/a");
        // The branch and PR number are passed in; only the SHA decides which commit is read.
        var detail = fixture.Comparer.GetCommitDetail(sha, "main", "12");
        Assert.Equal(("Add feature A", "Tess Ter", "tess@example.com"), (detail.Subject, detail.Author, detail.AuthorEmail));
        Assert.Equal(["a.txt", "app.txt"], detail.Files.Select(f => f.Path));
        Assert.Contains("+four", detail.Files[1].Patch);
        // The commit adds one line to each of its two files, giving 2 insertions and no deletions.
        Assert.Equal((2, 0), (detail.Insertions, detail.Deletions));
    }

    [Fact]
    public void BranchesListsEveryBranch() =>
        Assert.Equal(["chore/css", "feature/a", "feature/b", "main", "release"], fixture.Comparer.Branches());

    [Fact]
    public void OptionLikeOrRangeNamesAreRefused()
    {
        // Each entry point checks its names before running git, so a name starting with "-" or
        // holding ".." throws GitException.
        Assert.Throws<GitException>(() => fixture.Comparer.Compare("-x", "main"));
        Assert.Throws<GitException>(() => fixture.Comparer.Compare("release", "a..b"));
        Assert.Throws<GitException>(() => fixture.Comparer.GetCommitDetail("--all", "main", "12"));
    }
}
