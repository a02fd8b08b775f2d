/*
 * Unit checks for the small helpers (ref-name rules, git error text, profile redaction and
 * side-by-side diff rows), followed by ResultTests, which filter and export the shared scenario
 * comparison. The side-by-side tests trace old and new line numbers through paired, split and
 * dash-led lines.
 */
using ClosedXML.Excel;
using Hive.Compare.Core;

namespace HiveCompare.Tests;

public sealed class RuleTests
{
    [Theory]
    [InlineData("origin/main", true)]
    [InlineData("feature/x-1_2", true)]
    [InlineData("", false)]
    [InlineData("-x", false)]
    [InlineData("a..b", false)]
    [InlineData("a@{1}", false)]
    [InlineData("a//b", false)]
    [InlineData("a b", false)]
    [InlineData("a~1", false)]
    [InlineData("a^", false)]
    [InlineData("a:b", false)]
    [InlineData("a\\b", false)]
    [InlineData("a\tb", false)]
    [InlineData("x/.hidden", false)]
    [InlineData("x/", false)]
    [InlineData("x.", false)]
    [InlineData("x.lock", false)]
    public void RefNameFollowsGitsRules(string name, bool valid)
    {
        Assert.Equal(valid, RefName.IsValidBranch(name));
        // RequireBranch quotes the name in its message, so the refused name must appear in it.
        if (!valid) Assert.Contains(name, Assert.Throws<GitException>(() => RefName.RequireBranch(name)).Message);
    }

    [Fact]
    public void GitErrorTextIsOneReadableLine()
    {
        // The hint line is dropped, the "fatal: " and "error: " prefixes are cut, and the two
        // lines that remain are joined with one space.
        Assert.Equal("not a git repository (or any of the parent directories): .git more",
            GitErrorText.Readable("hint: try this\nfatal: not a git repository (or any of the parent directories): .git\nerror: more\n", 128));
        // Once the hint and the blank lines are gone nothing is left, so the text falls back to
        // naming exit code 1.
        Assert.Equal("git exited with code 1.", GitErrorText.Readable("hint: only a hint\n\n", 1));
        Assert.Equal("Bad thing.", GitErrorText.Sentence("  bad thing "));
        // The text already ends in "?", so no full stop is added.
        Assert.Equal("Really?", GitErrorText.Sentence("really?"));
    }

    [Fact]
    public void GitFailureCarriesReadableText()
    {
        using var repo = TestRepo.Init();
        var ex = Assert.Throws<GitException>(() => repo.Git("rev-parse", "--verify", "nope"));
        // The helper's failure message must reach the caller with git's "fatal:" prefix removed.
        Assert.DoesNotContain("fatal:", ex.Message);
        Assert.NotEmpty(ex.Message);
    }

    [Fact]
    public void RedactionReplacesTheProfileFolderInAnyCase()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The upper-case copy of the profile is replaced too, because the match ignores case.
        Assert.Equal("at ~/x and ~/y", Redaction.Redact($"at {profile}/x and {profile.ToUpperInvariant()}/y"));
    }

    [Fact]
    public void SideBySidePairsEqualRunsAndSplitsUnequalOnes()
    {
        var rows = DiffParser.SideBySide("@@ -1,4 +1,3 @@\n-old\n+new\n ctx\n-x\n-y\n+z\n");
        Assert.Equal([DiffRowKind.Hunk, DiffRowKind.Changed, DiffRowKind.Context, DiffRowKind.Removed, DiffRowKind.Removed, DiffRowKind.Added],
            rows.Select(r => r.Kind));
        Assert.Equal((1, "old", 1, "new"), (rows[1].LeftNo, rows[1].Left, rows[1].RightNo, rows[1].Right));
        Assert.Equal((null, 3), (rows[5].LeftNo, rows[5].RightNo));
        // Inside a hunk, "---" and "+++" are a removed and an added line whose text starts with
        // "--" and "++", not file headers.
        var dashes = DiffParser.SideBySide("@@ -1,2 +1,2 @@\n--- note\n+++ total\n x\n");
        Assert.Equal((1, "-- note", 1, "++ total"), (dashes[1].LeftNo, dashes[1].Left, dashes[1].RightNo, dashes[1].Right));
        Assert.Equal((2, 2), (dashes[2].LeftNo, dashes[2].RightNo));
    }

    [Fact]
    public void SideBySideMakesNoRowAfterTheFinalNewline()
    {
        using var repo = TestRepo.Init();
        repo.Write("f.txt", "1\n2\n3\n");
        repo.Commit("three");
        repo.Write("f.txt", "1\n2\n3\n4\n");
        repo.Commit("four");
        // The extra newline makes the text end in an empty line; the count of 5 (a hunk, three
        // context lines, one added line) shows that it and the header lines above the hunk give no
        // row.
        var rows = DiffParser.SideBySide(repo.Git("diff", "HEAD~1", "HEAD") + "\n");
        Assert.Equal((null, 4, DiffRowKind.Added), (rows[^1].LeftNo, rows[^1].RightNo, rows[^1].Kind));
        Assert.Equal(5, rows.Count);
    }
}

/// <summary>
/// IClassFixture gives this class its own ScenarioFixture, so the scenario is built and compared
/// again for these tests.
/// </summary>
public sealed class ResultTests(ScenarioFixture fixture) : IClassFixture<ScenarioFixture>
{
    private readonly GitCompareResult _result = fixture.Result;

    [Fact]
    public void IgnoringAPrRemovesItsFilesAndUniqueCommits()
    {
        // The lists are files, PR numbers and commits in that order; ignoring PR 12 is expected to
        // lower UniqueAhead by exactly one.
        var r = IgnoreFilter.Apply(_result, new IgnoreList([], ["12"], []));
        Assert.DoesNotContain(r.FileDiffs, f => f.PrNumber == "12");
        Assert.DoesNotContain(r.PrGroups, g => g.PrNumber == "12");
        Assert.DoesNotContain(r.UniqueCommits, c => c.PrNumber == "12");
        Assert.Equal(_result.UniqueAhead - 1, r.UniqueAhead);
    }

    [Fact]
    public void IgnoringAFileOrACommitRemovesItsRows()
    {
        var direct = _result.DirectOnHead.Single(c => c.Subject == "Direct fix");
        // The SHA is upper-cased to show that commits match whatever their case. Ignoring the
        // Direct fix commit also drops direct.txt, while a.txt from the same PR as app.txt stays.
        var r = IgnoreFilter.Apply(_result, new IgnoreList(["app.txt"], [], [direct.Sha.ToUpperInvariant()]));
        Assert.DoesNotContain(r.FileDiffs, f => f.Path is "app.txt" or "direct.txt");
        Assert.DoesNotContain(r.DirectOnHead, c => c.Sha == direct.Sha);
        Assert.DoesNotContain(r.UniqueCommits, c => c.Sha == direct.Sha);
        Assert.Contains(r.FileDiffs, f => f.Path == "a.txt");
        // With nothing to ignore, Apply returns the very same result object.
        Assert.Same(_result, IgnoreFilter.Apply(_result, IgnoreList.Empty));
    }

    [Fact]
    public void MarkdownHasTheSummaryAndATablePerTab()
    {
        var md = ReportExporter.Markdown(_result);
        Assert.Contains("main compared with release", md);
        Assert.Contains($"- Unique commits ahead: {_result.UniqueAhead}", md);
        Assert.Contains("| PR 12 | Add feature A |", md);
        Assert.Contains("| renamed.txt | R |", md);
        Assert.Contains("| main | ", md);
        foreach (var tab in new[] { "PR groups", "Files", "Direct commits", "Unique commits" }) Assert.Contains($"## {tab}", md);
    }

    [Fact]
    public void JsonHoldsTheWholeResult()
    {
        using var json = System.Text.Json.JsonDocument.Parse(ReportExporter.Json(_result));
        // The default serializer options keep the C# property names, so the JSON has "Head" and
        // "FileDiffs".
        Assert.Equal("main", json.RootElement.GetProperty("Head").GetString());
        Assert.Equal(_result.FileDiffs.Count, json.RootElement.GetProperty("FileDiffs").GetArrayLength());
        Assert.Equal(_result.UniqueCommits.Count, json.RootElement.GetProperty("UniqueCommits").GetArrayLength());
    }

    [Fact]
    public void ExcelHasAWorksheetPerTabWithAHeaderRow()
    {
        using var workbook = new XLWorkbook(new MemoryStream(ExcelExporter.Build(_result)));
        Assert.Equal(["PR groups", "Files", "Direct commits", "Unique commits"], workbook.Worksheets.Select(w => w.Name));
        var files = workbook.Worksheet("Files");
        Assert.Equal("Path", files.Cell(1, 1).GetString());
        // One header row plus one row per file diff, so the last used row is the count plus one.
        Assert.Equal(_result.FileDiffs.Count + 1, files.LastRowUsed()!.RowNumber());
        Assert.Equal(_result.FileDiffs[0].Path, files.Cell(2, 1).GetString());
    }
}
