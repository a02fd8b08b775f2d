/*
 * Answers branch-comparison questions by running git through a shared runner and parsing its text
 * output: repository name, branch list, fetch summary, per-file diffs, single-commit detail and a
 * full base-versus-head comparison. Compare drives most of the class: it counts commits on each
 * side, lists changed files, ties each file to its newest commit and to the pull-request merge
 * that brought that commit in, then groups files by pull request. The Try helpers turn most git
 * failures into null or empty results, but rethrow GitNotFoundException. Per-call memo
 * dictionaries keep Compare from running git log twice for one commit.
 */
using System.Text.RegularExpressions;

namespace Hive.Compare.Core;

public sealed class GitComparer
{
    private readonly GitRunner _git;
    public GitComparer(GitRunner git) { _git = git; }

    public string RepoName()
    {
        string root;
        // If git cannot report the top-level directory, the runner's configured path is used
        // instead.
        try { root = _git.Trimmed("rev-parse", "--show-toplevel"); }
        catch (GitException) { root = _git.RepoPath; }
        // Trailing separators are trimmed so GetFileName does not return empty, e.g. "/src/hive/"
        // gives "hive".
        return Path.GetFileName(root.TrimEnd('/', '\\'));
    }

    public string[] Branches()
    {
        // Strips the prefix, so "refs/remotes/origin/main" becomes "origin/main", and drops the
        // symbolic origin/HEAD entry.
        var remotes = _git.Lines("for-each-ref", "--format=%(refname)", "refs/remotes")
            .Select(r => r["refs/remotes/".Length..])
            .Where(r => !r.EndsWith("/HEAD", StringComparison.Ordinal));
        var locals = _git.Lines("for-each-ref", "--format=%(refname)", "refs/heads")
            .Select(r => r["refs/heads/".Length..]);
        // A local "main" and a remote "origin/main" are different strings, so both stay; Distinct
        // removes only exact repeats before the ordinal sort.
        return remotes.Concat(locals).Where(RefName.IsValidBranch)
            .Distinct().OrderBy(b => b, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Fetch tracked remotes, then report which remote refs moved, appeared, or went away.</summary>
    public FetchSummary Fetch()
    {
        // Snapshots taken before and after the fetch are compared by full ref name.
        var before = RemoteRefs();
        _git.Run("fetch", "--prune", "--quiet");
        var after = RemoteRefs();
        // Example: before {a:x, b:y}, after {a:z, c:w} gives one updated (a), one created (c) and
        // one removed (b).
        var updated = after.Count(kv => before.TryGetValue(kv.Key, out var old) && old != kv.Value);
        var created = after.Keys.Count(k => !before.ContainsKey(k));
        var removed = before.Keys.Count(k => !after.ContainsKey(k));
        return new FetchSummary(updated, created, removed);
    }

    private Dictionary<string, string> RemoteRefs()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Symbolic refs (origin/HEAD) move independently and would count as spurious updates.
        foreach (var row in TryLines("for-each-ref", "--format=%(objectname)%09%(symref)%09%(refname)", "refs/remotes"))
        {
            var p = row.Split('\t');
            // Rows are object id, symref target and ref name; only rows with an empty symref field
            // are kept.
            if (p.Length == 3 && p[1].Length == 0) map[p[2]] = p[0];
        }
        return map;
    }

    public string FileDiff(string baseBranch, string headBranch, string path,
        bool ignoreWhitespace = false, string? oldPath = null)
    {
        RefName.RequireBranch(baseBranch); RefName.RequireBranch(headBranch);
        // -M turns on rename detection, and the no-ext-diff and no-textconv flags keep output as
        // git's plain patch regardless of configured diff tools.
        var args = new List<string> { "diff", "--no-color", "--no-ext-diff", "--no-textconv", "-M" };
        if (ignoreWhitespace) args.AddRange(["--ignore-cr-at-eol", "--ignore-space-at-eol", "-w", "--ignore-blank-lines"]);
        // "--" marks the start of the path arguments so a path cannot be read as a revision.
        args.AddRange([baseBranch, headBranch, "--"]);
        if (!string.IsNullOrEmpty(oldPath) && oldPath != path) args.Add(oldPath); // show both sides of a rename
        args.Add(path);
        // Failures are not caught here; Compare wraps this call in a GitException handler.
        return _git.Run([.. args]);
    }

    public CommitDetail GetCommitDetail(string reference, string? branch, string? prNumber)
    {
        RefName.RequireCommit(reference);
        // The ^{commit} suffix peels a tag to its commit, and a reference that does not resolve
        // throws from here.
        var sha = _git.Trimmed("rev-parse", "--verify", reference + "^{commit}");
        // If the log call fails, splitting "" yields a single empty field, so the fallbacks below
        // apply, such as the first eight characters of the full hash for the short sha.
        var meta = (TryTrimmed("log", "-1", "--date=short", "--format=%H%x09%h%x09%ad%x09%an%x09%ae%x09%s", sha) ?? "").Split('\t');
        var shortSha = meta.Length > 1 ? meta[1] : sha[..Math.Min(8, sha.Length)];
        var date = meta.Length > 2 ? meta[2] : "";
        var author = meta.Length > 3 ? meta[3] : "";
        var email = meta.Length > 4 ? meta[4] : "";
        var subject = meta.Length > 5 ? meta[5] : "";
        var body = (TryRun("log", "-1", "--format=%b", sha) ?? "").Trim();

        var fileDiffs = new List<CommitFilePatch>();
        // One git show runs per changed file; passing the old path as well keeps both sides of a
        // rename in that patch.
        foreach (var item in ParseNameStatus(TryRun("show", "--name-status", "-z", "--format=", "-M", sha) ?? ""))
        {
            var args = new List<string> { "show", "--no-color", "--no-ext-diff", "--no-textconv", "-M", "--format=", sha, "--" };
            if (item.OldPath is { } op) args.Add(op);
            args.Add(item.Path);
            var patch = TryRun(args.ToArray()) ?? "";
            fileDiffs.Add(new CommitFilePatch(item.Path, item.Change, patch));
        }
        var additions = 0; var deletions = 0;
        foreach (var row in TryLines("show", "--numstat", "--format=", "-M", sha))
        {
            // Numstat rows are "added, deleted, path"; binary files report "-" counts, which fail
            // to parse and add nothing.
            var parts = row.Split('\t', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                if (int.TryParse(parts[0], out var add)) additions += add;
                if (int.TryParse(parts[1], out var del)) deletions += del;
            }
        }

        return new CommitDetail(sha, shortSha, date, author, email, subject, body, branch, prNumber, fileDiffs, additions, deletions);
    }

    public GitCompareResult Compare(string baseBranch, string headBranch)
    {
        RefName.RequireBranch(baseBranch); RefName.RequireBranch(headBranch);
        // Left empty when there is no common ancestor or the command fails.
        var mergeBase = TryTrimmed("merge-base", baseBranch, headBranch) ?? "";
        // behind counts commits reachable from head but not base, and ahead the reverse;
        // non-numeric output leaves 0, while a git failure throws.
        int.TryParse(_git.Trimmed("rev-list", "--count", baseBranch + ".." + headBranch), out var behind);
        int.TryParse(_git.Trimmed("rev-list", "--count", headBranch + ".." + baseBranch), out var ahead);

        // Cherry-marker (patch-id) comparison: "+" marks a commit whose patch is not yet on the
        // base side; "=" means an identical patch already exists there and is not surfaced.
        var uniqueShas = TryLines("cherry", baseBranch, headBranch)
            .Where(l => l.StartsWith("+ ", StringComparison.Ordinal))
            .Select(l => l[2..])
            .ToArray();

        // Both caches live only for this call and are keyed by full commit hash.
        var prCache = new Dictionary<string, PRInfo>();
        var metaCache = new Dictionary<string, Meta>();

        Meta CachedMeta(string commit)
        {
            if (metaCache.TryGetValue(commit, out var cached)) return cached;
            // Splitting into at most three fields keeps any tabs inside the subject.
            var parts = (TryTrimmed("log", "-1", "--date=short", "--format=%ad%x09%an%x09%s", commit) ?? "").Split('\t', 3);
            var m = new Meta(parts.Length > 0 ? parts[0] : "", parts.Length > 1 ? parts[1] : "?", parts.Length > 2 ? parts[2] : "");
            metaCache[commit] = m;
            return m;
        }

        PRInfo CachedPrInfo(string commit)
        {
            if (prCache.TryGetValue(commit, out var cached)) return cached;
            // Lists commits between this commit and head that descend from it, with their parent
            // hashes.
            var rows = TryLines("log", "--ancestry-path", "--format=%H%x09%P%x09%s", commit + ".." + headBranch);
            // Holds the commit and every descendant seen; a merge whose first parent is outside
            // this set brought the commit in through another parent.
            var containing = new HashSet<string>(StringComparer.Ordinal) { commit };
            var merges = new List<(string sha, string firstParent, string subject)>();
            foreach (var r in rows)
            {
                var p = r.Split('\t', 3);
                if (p.Length < 3) continue;
                containing.Add(p[0]);
                var parents = p[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parents.Length > 1) merges.Add((p[0], parents[0], p[2]));
            }
            // Takes the last qualifying merge in log output order whose subject names a pull
            // request; git log lists newest first by default, so this is the earliest such merge.
            var hit = merges.LastOrDefault(m => !containing.Contains(m.firstParent) && NamesPr(m.subject));
            PRInfo info;
            // A default tuple has a null sha, which means no merge matched.
            if (hit.sha != null)
            {
                var m = CachedMeta(hit.sha);
                info = new PRInfo(PrNumber(hit.subject), PrTitle(hit.subject), m.Date, m.Author);
            }
            else
            {
                var m = CachedMeta(commit);
                // Without a pull-request merge, a subject starting with "merge" is labelled
                // "(merge)", anything else "(direct commit)".
                var direct = !m.Subject.StartsWith("merge", StringComparison.OrdinalIgnoreCase);
                info = new PRInfo(null, direct ? "(direct commit)" : "(merge)", m.Date, m.Author);
            }
            prCache[commit] = info;
            return info;
        }

        var nameStatus = ParseNameStatus(TryRun("diff", "--name-status", "-z", "-M", "--no-ext-diff", baseBranch, headBranch) ?? "");
        var fileDiffs = new List<GitFileDiff>();
        foreach (var ns in nameStatus)
        {
            var path = ns.Path;
            string fd;
            // The diff ignores whitespace, so an empty result marks the file as whitespace-only; a
            // failed diff also gives "" and so the same flag.
            try { fd = FileDiff(baseBranch, headBranch, path, ignoreWhitespace: true, oldPath: ns.OldPath); }
            catch (GitException) { fd = ""; }
            var whitespaceOnly = fd.Trim().Length == 0;

            // Newest commit on head but not base that touched this path, since log lists newest
            // first.
            var commit = TryLines("log", "--format=%H", baseBranch + ".." + headBranch, "--", path).FirstOrDefault();
            if (commit != null)
            {
                var m = CachedMeta(commit);
                var pr = CachedPrInfo(commit);
                fileDiffs.Add(new GitFileDiff(path, ns.Change, commit[..8], m.Date, m.Author, pr.Number, pr.Title, whitespaceOnly, ns.OldPath));
            }
            else
            {
                // No head-side commit touched the file, so the difference is attributed to the
                // base side, searched under the pre-rename path.
                var sourcePath = ns.OldPath ?? path;
                var baseCommit = TryLines("log", "--format=%H", headBranch + ".." + baseBranch, "--", sourcePath).FirstOrDefault() ?? "";
                var m = baseCommit.Length == 0 ? new Meta("", "?", "") : CachedMeta(baseCommit);
                // baseCommit may be empty, so the short form is taken only when at least eight
                // characters exist.
                fileDiffs.Add(new GitFileDiff(path, ns.Change, baseCommit.Length >= 8 ? baseCommit[..8] : baseCommit,
                    m.Date, m.Author, null, "(base-side change)", whitespaceOnly, ns.OldPath));
            }
        }

        // Higher pull-request numbers sort first and files without one count as "0"; equal number
        // strings sort by path, e.g. "12" before "7" before none.
        fileDiffs.Sort((a, b) =>
        {
            var an = a.PrNumber ?? "0"; var bn = b.PrNumber ?? "0";
            if (an == bn) return string.CompareOrdinal(a.Path, b.Path);
            int.TryParse(an, out var anv); int.TryParse(bn, out var bnv);
            return bnv.CompareTo(anv);
        });
        // Groups keep the sorted order of first appearance before GroupByPr reorders them by file
        // count.
        var groups = GroupByPr(fileDiffs);

        // At most 500 unique commits get details, while the full count is still reported.
        var unique = uniqueShas.Take(500).Select(sha =>
        {
            var m = CachedMeta(sha); var p = CachedPrInfo(sha);
            return new GitUniqueCommit(sha, sha[..8], m.Date, m.Author, m.Subject, p.Number);
        }).ToArray();

        // The merge base is shortened to eight characters or stays empty.
        return new GitCompareResult(RepoName(), baseBranch, headBranch, mergeBase[..Math.Min(8, mergeBase.Length)],
            behind, ahead, uniqueShas.Length, fileDiffs, groups,
            DirectCommitsOf(headBranch, mergeBase), DirectCommitsOf(baseBranch, mergeBase), unique, Stamp());
    }

    private static List<NameStatus> ParseNameStatus(string raw)
    {
        // With -z, name-status output is NUL-separated tokens rather than tab/newline rows.
        // A rename/copy is three tokens: the status code (R100 / C75), old path, new path.
        var result = new List<NameStatus>();
        // Example: "M\0a.txt\0R100\0old.cs\0new.cs\0" yields (a.txt, M) and (new.cs from old.cs,
        // R); the trailing empty token is skipped.
        var tokens = raw.Split('\0');
        int i = 0;
        while (i < tokens.Length)
        {
            var code = tokens[i].Trim('\n', '\r');
            if (code.Length == 0) { i++; continue; }
            // Only the first letter is kept as the change kind, so "R100" becomes "R".
            var kind = code[0];
            if (kind == 'R' || kind == 'C')
            {
                // An incomplete record at the end stops parsing rather than reading past the
                // array.
                if (i + 2 >= tokens.Length) break;
                result.Add(new NameStatus(tokens[i + 2], tokens[i + 1], kind.ToString()));
                i += 3;
            }
            else
            {
                if (i + 1 >= tokens.Length) break;
                result.Add(new NameStatus(tokens[i + 1], null, kind.ToString()));
                i += 2;
            }
        }
        return result;
    }

    public static GitPRGroup[] GroupByPr(IReadOnlyList<GitFileDiff> fileDiffs)
    {
        var ordered = new Dictionary<string, (GitPRGroup Header, List<string> Paths, HashSet<string> Whitespace)>();
        foreach (var f in fileDiffs)
        {
            // The title is part of the key, so entries without a number still split into groups
            // such as "(direct commit)" and "(base-side change)".
            var key = (f.PrNumber ?? "none") + "|" + f.PrTitle;
            if (!ordered.TryGetValue(key, out var entry))
            {
                // The group's date and author come from its first file in input order.
                entry = (new GitPRGroup(f.PrNumber, f.PrTitle ?? "", f.Date, f.Author, Array.Empty<string>(), new HashSet<string>()),
                    new List<string>(), new HashSet<string>());
                ordered[key] = entry;
            }
            entry.Paths.Add(f.Path);
            if (f.WhitespaceOnly) entry.Whitespace.Add(f.Path);
        }
        // Collected paths replace the empty placeholders, then groups are ordered by FileCount,
        // largest first.
        return ordered.Values
            .Select(g => g.Header with { Files = g.Paths, WhitespaceOnlyPaths = g.Whitespace })
            .OrderByDescending(g => g.FileCount).ToArray();
    }

    private GitDirectCommit[] DirectCommitsOf(string branch, string mergeBase)
    {
        // With no merge base, the branch's whole history is listed.
        var range = mergeBase.Length > 0 ? mergeBase + ".." + branch : branch;
        // First-parent and no-merges limit the list to commits made directly on the branch's own
        // line.
        return TryLines("log", "--first-parent", "--no-merges", "--date=short",
                "--format=%H%x09%h%x09%ad%x09%an%x09%s", range)
            .Select(row => row.Split('\t', 5))
            .Where(p => p.Length >= 5)
            .Select(p => new GitDirectCommit(branch, p[0], p[1], p[2], p[3], p[4]))
            .ToArray();
    }

    /// <summary>
    /// A missing git executable is rethrown, while other git failures become null or an empty
    /// array.
    /// </summary>
    private string? TryRun(params string[] args) { try { return _git.Run(args); } catch (GitNotFoundException) { throw; } catch (GitException) { return null; } }
    private string? TryTrimmed(params string[] args) { try { return _git.Trimmed(args); } catch (GitNotFoundException) { throw; } catch (GitException) { return null; } }
    private string[] TryLines(params string[] args) { try { return _git.Lines(args); } catch (GitNotFoundException) { throw; } catch (GitException) { return Array.Empty<string>(); } }

    public static bool NamesPr(string subject)
    {
        var lower = subject.ToLowerInvariant();
        // Matches either subject style case-insensitively anywhere in the text.
        return lower.Contains("merged pr") || lower.Contains("merge pull request");
    }

    public static string? PrNumber(string subject)
    {
        // Example: "Merge pull request #42 from feature/x" yields "42"; a subject matching neither
        // pattern yields null.
        foreach (var pattern in new[] { @"Merged PR (\d+)", @"Merge pull request #?(\d+)" })
        {
            var m = Regex.Match(subject, pattern, RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
        }
        return null;
    }

    public static string PrTitle(string subject)
    {
        // Example: "Merged PR 17: Fix login" yields "Fix login"; a subject matching neither
        // pattern is returned unchanged.
        var m = Regex.Match(subject, @"Merged PR \d+:\s*");
        if (m.Success) return subject[(m.Index + m.Length)..];
        m = Regex.Match(subject, @"Merge pull request #?\d+ from ");
        if (m.Success)
        {
            var rest = subject[(m.Index + m.Length)..];
            // The last " into " marks the target branch, so "#42 from feature/x into main" yields
            // "feature/x".
            var into = rest.LastIndexOf(" into ", StringComparison.Ordinal);
            return into < 0 ? rest : rest[..into];
        }
        return subject;
    }

    /// <summary>
    /// Formatted with the invariant culture so the stamp does not vary with the machine's locale.
    /// </summary>
    public static string Stamp() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture);

    private sealed record PRInfo(string? Number, string? Title, string Date, string Author);
    private sealed record Meta(string Date, string Author, string Subject);
    /// <summary>
    /// OldPath is set only for renames and copies.
    /// </summary>
    private sealed record NameStatus(string Path, string? OldPath, string Change);
}
