using System.Collections.Concurrent;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;
using Xunit;

namespace FolderSpaceDetective.Tests;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fsd-core-" + Guid.NewGuid().ToString("N"));

    public CoreTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// ConcurrentQueue lets Report be called from any thread. onReport lets a test act at the
    /// moment of a report, as the cancellation test does.
    /// </summary>
    private sealed class Collect(Action<ScanProgress>? onReport = null) : IProgress<ScanProgress>
    {
        public ConcurrentQueue<ScanProgress> Reports { get; } = new();

        public void Report(ScanProgress value)
        {
            Reports.Enqueue(value);
            onReport?.Invoke(value);
        }
    }

    /// <summary>
    /// Writes the given number of zero bytes, so the file size on disk equals bytes. Missing parent
    /// folders are created first.
    /// </summary>
    private string File(string relative, int bytes)
    {
        string path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    private static ScanNode Child(ScanNode parent, string name) => parent.Children.Single(x => x.Name == name);

    [Fact]
    public async Task Scan_BuildsTreeWithTotalsOrderPercentagesAndProgress()
    {
        File("big.bin", 3000);
        File("sub/a.txt", 1000);
        File("sub/deeper/b.txt", 500);
        Directory.CreateDirectory(Path.Combine(_dir, "empty"));
        var progress = new Collect();

        // The trailing separator is passed on purpose. FullPath and the root's Name are expected
        // without it.
        ScanNode root = await new FolderScanner().ScanAsync(_dir + Path.DirectorySeparatorChar, progress, null, true, CancellationToken.None);

        Assert.Equal(_dir, root.FullPath);
        Assert.Equal(root.FullPath, root.Name);
        // 4500 = 3000 + 1000 + 500. The three folders are sub, deeper and empty; the root is not
        // counted.
        Assert.Equal((4500L, 3L, 3L), (root.SizeBytes, root.FileCount, root.FolderCount));
        // Children come largest first: big.bin 3000, sub 1500, empty 0.
        Assert.Equal(new[] { "big.bin", "sub", "empty" }, root.Children.Select(x => x.Name));
        ScanNode sub = Child(root, "sub");
        Assert.Equal((1500L, 2L, 1L), (sub.SizeBytes, sub.FileCount, sub.FolderCount));
        Assert.Equal(1500 * 100.0 / 4500, sub.PercentOfParent, 6);
        Assert.Same(root, sub.Parent);
        ScanNode b = Child(Child(sub, "deeper"), "b.txt");
        Assert.Equal((Path.Combine(_dir, "sub", "deeper", "b.txt"), 1L, 0L, false), (b.FullPath, b.FileCount, b.FolderCount, b.IsDirectory));
        // b.txt is the only content of deeper, so it is 100% of its parent. The empty folder below
        // gets 0%.
        Assert.Equal(100, b.PercentOfParent);
        Assert.Equal(0, Child(root, "empty").PercentOfParent);
        // 3 files + 3 folders + the root = 7 nodes.
        Assert.Equal(root.FileCount + root.FolderCount + 1, root.DescendantsAndSelf().Count());

        // The last report carries the totals; Folders counts the root as the estimator expects.
        ScanProgress last = progress.Reports.Last();
        // Folders is 4 here while root.FolderCount is 3.
        Assert.Equal((3L, 4L, 4500L), (last.Files, last.Folders, last.Bytes));
    }

    [Fact]
    public async Task Scan_CancelledDuringTheWalk_ThrowsOperationCanceled()
    {
        File("a/b/c.txt", 10);
        using var cts = new CancellationTokenSource();
        // Cancelling on the first report stops the scan mid-walk. The assertion after the throw
        // shows at least one report came first.
        var progress = new Collect(_ => cts.Cancel());

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new FolderScanner().ScanAsync(_dir, progress, null, false, cts.Token));
        Assert.NotEmpty(progress.Reports);
    }

    [Fact]
    public async Task Scan_DoesNotFollowDirectoryLinks()
    {
        File("real/a.bin", 700);
        Directory.CreateSymbolicLink(Path.Combine(_dir, "link"), Path.Combine(_dir, "real"));

        ScanNode root = await new FolderScanner().ScanAsync(_dir, null, null, false, CancellationToken.None);

        // The link is neither listed nor counted. 700/1/1 shows its target's content is not
        // counted twice.
        Assert.Equal(new[] { "real" }, root.Children.Select(x => x.Name));
        Assert.Equal((700L, 1L, 1L), (root.SizeBytes, root.FileCount, root.FolderCount));
    }

    [Fact]
    public async Task Scan_MissingFolder_Throws()
    {
        await Assert.ThrowsAsync<DirectoryNotFoundException>(
            () => new FolderScanner().ScanAsync(Path.Combine(_dir, "nope"), null, null, false, CancellationToken.None));
    }

    [Fact]
    public async Task ExcludedFoldersAndRecycleBin_AreLeftOutOfScanAndTree()
    {
        File("keep/k.bin", 100);
        File("skip/s.bin", 200);
        File("$Recycle.Bin/S-1/r.bin", 400);
        File("$Recycle.Bin.old/o.bin", 800);
        // "SKIP" against a folder named "skip" shows exclusions ignore case.
        var excluded = new[] { Path.Combine(_dir, "SKIP") };
        var scanner = new FolderScanner();

        // The fourth argument drops the recycle bin. With false, $Recycle.Bin stays, but the
        // excluded folder is still left out.
        ScanNode filtered = await scanner.ScanAsync(_dir, null, excluded, true, CancellationToken.None);
        ScanNode full = await scanner.ScanAsync(_dir, null, excluded, false, CancellationToken.None);
        Assert.Contains(full.Children, x => x.Name == "$Recycle.Bin");
        Assert.DoesNotContain(full.Children, x => x.Name == "skip");

        ScanNode pruned = await scanner.ScanAsync(_dir, null, null, false, CancellationToken.None);
        // Pruning an unfiltered tree afterwards returns true and must give the same tree as
        // filtering during the scan.
        Assert.True(PathExclusionService.ApplyToTree(pruned, excluded, true));

        foreach (ScanNode root in new[] { filtered, pruned })
        {
            // $Recycle.Bin.old only begins like the recycle-bin name and is kept.
            Assert.Equal(new[] { "$Recycle.Bin.old", "keep" }, root.Children.Select(x => x.Name));
            Assert.Equal((900L, 2L, 2L), (root.SizeBytes, root.FileCount, root.FolderCount));
            // Largest first puts the 800-byte folder at index 0: 800 × 100 / 900 ≈ 88.9%.
            Assert.Equal(800 * 100.0 / 900, root.Children[0].PercentOfParent, 6);
        }

        // Case is ignored, so $RECYCLE.BIN counts as the recycle bin.
        Assert.True(PathExclusionService.IsInWindowsRecycleBin(Path.Combine(_dir, "$RECYCLE.BIN", "x")));
        Assert.False(PathExclusionService.IsInWindowsRecycleBin(Path.Combine(_dir, "$Recycle.Bin.old")));
    }

    /// <summary>
    /// An ageDays below zero sets LastModified to DateTime.MinValue. The age-limit row with -1
    /// expects that not to count as old.
    /// </summary>
    private static ScanNode Node(string path, bool dir, long size = 0, int ageDays = 0, bool sized = true) => new()
    {
        Name = Path.GetFileName(path),
        FullPath = path,
        IsDirectory = dir,
        SizeBytes = size,
        HasSizeMetadata = sized,
        LastModified = ageDays < 0 ? DateTime.MinValue : DateTime.Now.AddDays(-ageDays)
    };

    /// <summary>
    /// FolderName matches only directories and FileName only files, both ignoring case. "?" stands
    /// for exactly one character against the whole name. An extension pattern may carry a dot or
    /// "*." and is compared with the last extension only. A file named "log" has no extension.
    /// PathContains is a substring test that ignores case.
    /// </summary>
    public static TheoryData<string, string, ScanNode, bool> RuleCases() => new()
    {
        { RuleTargets.FolderName, "node_*", Node("/p/node_modules", true), true },
        { RuleTargets.FolderName, "node_*", Node("/p/node_x", false), false },
        { RuleTargets.FileName, "thumbs.db", Node("/p/Thumbs.db", false), true },
        { RuleTargets.FileName, "thumbs.db", Node("/p/Thumbs.db", true), false },
        { RuleTargets.FileName, "a?.tmp", Node("/p/ab.tmp", false), true },
        { RuleTargets.FileName, "a?.tmp", Node("/p/xab.tmp", false), false },
        { RuleTargets.FileExtension, ".LOG", Node("/p/a.log", false), true },
        { RuleTargets.FileExtension, "*.log", Node("/p/a.log.txt", false), false },
        { RuleTargets.FileExtension, "log", Node("/p/log", false), false },
        { RuleTargets.PathContains, "cache", Node("/x/Cache/y.bin", false), true },
        { RuleTargets.PathContains, "cache", Node("/x/Cash/y.bin", true), false },
    };

    [Theory]
    [MemberData(nameof(RuleCases))]
    public void Rule_TargetsAndPatterns(string target, string pattern, ScanNode node, bool matches)
    {
        var rule = new CleanupRule { Name = "R", Target = target, Pattern = pattern };
        // A match yields the rule's Name; no match yields null.
        Assert.Equal(matches ? "R" : null, RuleMatcher.GetMatchReason(node, new[] { rule }));
    }

    /// <summary>
    /// 30-day minimum: a 40-day-old file matches, a 10-day-old one does not. 1 MB minimum: 2L
    /// &lt;&lt; 20 = 2,097,152 bytes matches, 1L &lt;&lt; 19 = 524,288 does not. Even a 0 MB
    /// minimum does not match a node without size metadata.
    /// </summary>
    [Theory]
    [InlineData(30, null, 40, 0L, true, true)]
    [InlineData(30, null, 10, 0L, true, false)]
    [InlineData(30, null, -1, 0L, true, false)]
    [InlineData(null, 1.0, 0, 2L << 20, true, true)]
    [InlineData(null, 1.0, 0, 1L << 19, true, false)]
    [InlineData(null, 0.0, 0, 0L, false, false)]
    public void Rule_AgeAndSizeLimits(int? days, double? mb, int ageDays, long size, bool sized, bool matches)
    {
        var rule = new CleanupRule { Name = "R", Target = RuleTargets.FileName, Pattern = "*", MinimumAgeDays = days, MinimumSizeMB = mb };
        Assert.Equal(matches, RuleMatcher.Compile(new[] { rule })(Node("/p/f.bin", false, size, ageDays, sized)) is not null);
    }

    [Fact]
    public void Rules_MarkMatchingFilesAndFolders_AndDisabledRuleMarksNothing()
    {
        ScanNode root = Node("/p", true);
        ScanNode folder = Node("/p/obj", true);
        ScanNode file = Node("/p/obj/x.tmp", false);
        ScanNode other = Node("/p/keep.txt", false);
        folder.Children.Add(file);
        root.Children.AddRange(new[] { folder, other });
        // Apply is expected to clear this earlier reason, not only add new ones.
        other.RuleMatchReason = "stale";
        var rules = new List<CleanupRule>
        {
            new() { Name = "Build output", Target = RuleTargets.FolderName, Pattern = "obj" },
            new() { Name = "Temp files", Target = RuleTargets.FileExtension, Pattern = "tmp" },
        };

        RuleMatcher.Apply(root, rules);
        // The order is root, obj, x.tmp, keep.txt. x.tmp carries its own rule's name, not the name
        // of the folder rule that marked its parent.
        Assert.Equal(new string?[] { null, "Build output", "Temp files", null }, root.DescendantsAndSelf().Select(x => x.RuleMatchReason));
        Assert.True(folder.IsRuleMatch && file.IsRuleMatch && !other.IsRuleMatch);

        // With every rule disabled, Apply removes all the marks made above.
        rules.ForEach(r => r.Enabled = false);
        RuleMatcher.Apply(root, rules);
        Assert.All(root.DescendantsAndSelf(), x => Assert.False(x.IsRuleMatch));
    }

    [Fact]
    public void SettingsAndRules_SurviveSaveAndLoad()
    {
        var settings = new AppSettings { ExcludeWindowsRecycleBin = false, DefaultFolderView = DefaultFolderView.AllDescendants, GoUpHotkey = "Alt+Left" };
        settings.ExcludedFolders.Add("/data/skip");
        settings.IndexedFolders.Add(new IndexedFolderSettings { Path = "/data", RefreshInterval = IndexRefreshInterval.Weekly, LastKnownBytes = 42 });
        settings.GridColumnVisibility["Size"] = false;
        settings.SizeColorRules.HighPercent = 90;
        new SettingsStore(_dir).Save(settings);
        // rules.json is written with default System.Text.Json settings, so RuleStore must read
        // that format.
        System.IO.File.WriteAllText(Path.Combine(_dir, "rules.json"), System.Text.Json.JsonSerializer.Serialize(new[] { new CleanupRule { Name = "Logs", Target = RuleTargets.FileExtension, Pattern = "log", Enabled = false, MinimumAgeDays = 7, MinimumSizeMB = 1.5 } }));

        AppSettings loaded = new SettingsStore(_dir).Load();
        Assert.False(loaded.ExcludeWindowsRecycleBin);
        // FocusFindHotkey was never set and loads as its default, "Ctrl+F".
        Assert.Equal((DefaultFolderView.AllDescendants, "Alt+Left", "Ctrl+F"), (loaded.DefaultFolderView, loaded.GoUpHotkey, loaded.FocusFindHotkey));
        Assert.Equal(new[] { "/data/skip" }, loaded.ExcludedFolders);
        Assert.Equal((IndexRefreshInterval.Weekly, 42L), (loaded.IndexedFolders.Single().RefreshInterval, loaded.IndexedFolders.Single().LastKnownBytes));
        Assert.False(loaded.GridColumnVisibility["Size"]);
        Assert.Equal(75, loaded.SizeColorRules.HighPercent); // normalized under VeryHigh on load

        CleanupRule rule = Assert.Single(new RuleStore(_dir).Load());
        Assert.Equal(("Logs", RuleTargets.FileExtension, "log", false, 7, 1.5), (rule.Name, rule.Target, rule.Pattern, rule.Enabled, rule.MinimumAgeDays, rule.MinimumSizeMB));
    }

    [Fact]
    public void Stores_MissingOrBrokenFiles_GiveDefaults()
    {
        Assert.Empty(new RuleStore(_dir).Load());
        Assert.True(new SettingsStore(_dir).Load().UseSavedIndexes);

        // Truncated JSON in both files: each store falls back to its defaults instead of throwing.
        System.IO.File.WriteAllText(Path.Combine(_dir, "settings.json"), "{ \"UseSavedIndexes\": fal");
        System.IO.File.WriteAllText(Path.Combine(_dir, "rules.json"), "[{]");
        AppSettings settings = new SettingsStore(_dir).Load();
        Assert.True(settings.UseSavedIndexes);
        Assert.Equal("Ctrl+Alt+F", settings.GlobalSearchHotkey);
        Assert.Empty(new RuleStore(_dir).Load());
    }

    [Fact]
    public void ProgressEstimate_FromLastKnownTotals()
    {
        // The baseline is 100 items (90 files + 10 folders) taking 60 s.
        var baseline = new IndexedFolderSettings { LastKnownFileCount = 90, LastKnownFolderCount = 10, LastRefreshDurationSeconds = 60 };

        // 45 + 5 = 50 of 100 items gives 50%. The expected 25 s is the mean of the two estimates
        // the comment names.
        IndexRefreshProgressUpdate half = IndexRefreshProgressEstimator.Estimate(baseline, new ScanProgress(45, 5, 0, "x"), TimeSpan.FromSeconds(20));
        Assert.Equal(50, half.Percent!.Value, 6);
        Assert.Equal(TimeSpan.FromSeconds(25), half.EstimatedRemaining); // rate says 20s, last run says 30s
        Assert.Equal(TimeSpan.FromSeconds(20), half.Elapsed);

        // A folder that grew past its old totals stays just under 100%.
        Assert.Equal(99, IndexRefreshProgressEstimator.Estimate(baseline, new ScanProgress(500, 50, 0, "x"), TimeSpan.FromSeconds(1)).Percent!.Value, 6);

        // With no baseline, Percent and EstimatedRemaining are null rather than 0.
        IndexRefreshProgressUpdate unknown = IndexRefreshProgressEstimator.Estimate(new IndexedFolderSettings(), new ScanProgress(45, 5, 0, "x"), TimeSpan.FromSeconds(20));
        Assert.Null(unknown.Percent);
        Assert.Null(unknown.EstimatedRemaining);
    }

    [Fact]
    public async Task RecordCompleted_StoresTotalsThatTheNextEstimateUses()
    {
        File("d/a.bin", 10);
        File("b.bin", 20);
        ScanNode root = await new FolderScanner().ScanAsync(_dir, null, null, false, CancellationToken.None);
        var folder = new IndexedFolderSettings { Path = _dir };

        IndexRefreshProgressEstimator.RecordCompleted(folder, root, TimeSpan.FromSeconds(8));

        // 30 = 10 + 20 bytes. The folder count of 2 includes the root, as the progress Folders
        // count does.
        Assert.Equal((2L, 2L, 30L, 8.0), (folder.LastKnownFileCount, folder.LastKnownFolderCount, folder.LastKnownBytes, folder.LastRefreshDurationSeconds));
        // Progress equal to the recorded totals still stops at 99, not 100.
        Assert.Equal(99, IndexRefreshProgressEstimator.Estimate(folder, new ScanProgress(2, 2, 30, _dir), TimeSpan.FromSeconds(8)).Percent!.Value, 6);
    }

    [Fact]
    public void CleanupGuidance_CallsOnlyAFolderWithKnownSizesEmpty()
    {
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "e");
        ScanNode scanned = Node(path, true);
        ScanNode unsized = Node(path, true, sized: false);
        // An empty folder with known sizes is "Usually safe". The same folder without size
        // metadata needs review.
        Assert.StartsWith("Usually safe", scanned.CleanupGuidanceDisplay);
        Assert.StartsWith("Review first", unsized.CleanupGuidanceDisplay);
    }

    /// <summary>
    /// Under a minute shows seconds only. Under an hour shows minutes and two-digit seconds. Above
    /// that shows hours and two-digit minutes, with seconds dropped (3720 s = 1h 02m). Negative
    /// values show 0s.
    /// </summary>
    [Theory]
    [InlineData(42, "42s")]
    [InlineData(185, "3m 05s")]
    [InlineData(3720, "1h 02m")]
    [InlineData(-5, "0s")]
    public void FormatDuration_Texts(int seconds, string expected)
    {
        Assert.Equal(expected, IndexRefreshProgressEstimator.FormatDuration(TimeSpan.FromSeconds(seconds)));
    }
}
