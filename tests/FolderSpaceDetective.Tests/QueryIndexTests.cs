/*
 * Exercises the saved-index search stack over two small trees that the constructor writes to disk:
 * one with Projects and Archive folders, two with Music and Excluded. A test scans a root with
 * FolderScanner and saves it to an IndexStore. It then queries through the catalogue search,
 * SearchQueryMatcher and SearchResultPicker, AllIndexedSearchService, the mutable-root cache, the
 * autocomplete service or IndexMaintenancePolicy. Each file has a fixed size and age, so totals
 * such as Projects = 100 + 200 + 300 + 400 = 1000 bytes and newest-first orders can be asserted
 * exactly.
 */
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;
using Xunit;

namespace FolderSpaceDetective.Tests;

public sealed class QueryIndexTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fsd-query-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One store over the indexes folder per test. A test that must read only what is on disk
    /// builds a second store over the same folder.
    /// </summary>
    private readonly IndexStore _store;

    public QueryIndexTests()
    {
        // The arguments are a path under _dir, an age in days, a size in bytes and optional
        // leading text. Root1 totals 2100 bytes (Projects 1000, Archive 1100); Root2 holds Music
        // at 1000 and Excluded at 7000.
        Write("one/Projects/src/main.cs", 30, 100);
        Write("one/Projects/src/report final.txt", 5, 200);
        Write("one/Projects/docs/report.pdf", 1, 300);
        Write("one/Projects/docs/notes.txt", 2, 400, "the Needle is here");
        Write("one/Archive/report.pdf", 10, 500);
        Write("one/Archive/old.pdf", 20, 600);
        Write("two/Music/song.mp3", 3, 1000);
        Write("two/Excluded/secret.txt", 3, 7000);
        // Nothing is saved until a test scans.
        _store = new IndexStore(Path.Combine(_dir, "indexes"));
    }

    private string Root1 => Path.Combine(_dir, "one");

    private string Root2 => Path.Combine(_dir, "two");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private void Write(string relative, int daysAgo, int size, string? text = null)
    {
        string path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // PadRight fills with 'x' up to the size, so each ASCII file is exactly that many bytes;
        // the needle text in notes.txt sits at its start.
        File.WriteAllText(path, (text ?? string.Empty).PadRight(size, 'x'));
        // The ages give the pick: order: docs/report.pdf is 1 day old, Archive/report.pdf 10 and
        // old.pdf 20.
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysAgo));
    }

    private async Task<ScanNode> ScanAndSaveAsync(string root)
    {
        var node = await new FolderScanner().ScanAsync(root, null, null, false, default);
        await _store.SaveAsync(node);
        return node;
    }

    private static List<IndexedFolderSettings> Folders(params string[] paths)
        => paths.Select(x => new IndexedFolderSettings { Path = x }).ToList();

    /// <summary>
    /// Forward slashes make the expected strings the same on every platform.
    /// </summary>
    private string Rel(ScanNode node) => Path.GetRelativePath(Root1, node.FullPath).Replace('\\', '/');

    /// <summary>
    /// The Quick Search flow for one root: the catalogue search with the window's exclusion
    /// filter, then the final pick.
    /// </summary>
    private async Task<string> QuickSearchAsync(string query, params string[] excluded)
    {
        // No filter at all when nothing is excluded. Otherwise rows under an excluded path are
        // dropped during the catalogue search.
        Func<ScanNode, bool>? filter = excluded.Length == 0 ? null : node => !PathExclusionService.IsExcluded(node.FullPath, excluded, false);
        var rows = await _store.SearchCatalogAsync(Root1, query, default, 1000, false, filter, null);
        // pick: is applied to the rows the search returned. With per:name it picks within each
        // group of equal names, otherwise over all rows.
        var pick = SearchQueryMatcher.GetPickSelection(query);
        if (pick is not null)
        {
            rows = SearchQueryMatcher.UsesPerNameGrouping(query)
                ? SearchResultPicker.ApplyPerNameSelection(rows!, pick)
                : SearchResultPicker.ApplyFinalSelection(rows!, pick);
        }

        // Sorted ordinally so the result does not depend on search order.
        return string.Join("|", rows!.Select(Rel).OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public async Task SavedIndexLoadsBackForAFolderInsideIt()
    {
        var scanned = await ScanAndSaveAsync(Root1);

        var header = await _store.LoadHeaderAsync(Root1);
        // Asks for the Projects subfolder. The best index is Root1's, returned with Root at
        // Projects, whose 4 files total 1000 bytes.
        var loaded = await _store.TryLoadBestAsync(Path.Combine(Root1, "Projects"), Folders(Root1));
        var catalog = await _store.LoadSearchCatalogAsync(Root1);

        Assert.Equal(IndexState.Ready, header!.State);
        Assert.Equal(IndexStore.NormalizePath(Root1), loaded!.IndexedRootPath);
        Assert.Equal("Projects", loaded.Root.Name);
        Assert.Equal(4, loaded.Root.FileCount);
        Assert.Equal(1000, loaded.Root.SizeBytes);
        // Parent is not saved, so it must be linked again on load.
        Assert.All(loaded.Root.DescendantsAndSelf().Skip(1), x => Assert.Contains(x, x.Parent!.Children));
        // The catalogue holds one row per scanned node, root included.
        Assert.Equal(scanned.DescendantsAndSelf().Count(), catalog!.Items.Count);
        Assert.Null(await _store.LoadHeaderAsync(Root2));
        // Root2 was never saved, so nothing loads for it even when it is listed as an indexed
        // folder.
        Assert.Null(await _store.TryLoadBestAsync(Root2, Folders(Root1, Root2)));
    }

    [Fact]
    public async Task HeaderIsStaleWithoutCatalogueAndSuchARootGivesNoRows()
    {
        await ScanAndSaveAsync(Root1);
        // Removes only the catalogue files and leaves the saved tree.
        foreach (string file in Directory.GetFiles(Path.Combine(_dir, "indexes"), "*.catalog")) File.Delete(file);
        // A new store, so nothing cached from the save can answer.
        var fresh = new IndexStore(Path.Combine(_dir, "indexes"));

        var header = await fresh.LoadHeaderAsync(Root1);

        Assert.Equal(IndexState.Stale, header!.State);
        Assert.Null(await fresh.SearchCatalogAsync(Root1, "report", default, 100, false, null, null));
        Assert.Null(await fresh.LoadSearchCatalogAsync(Root1));
        // The tree still loads without a catalogue, even though searching the root gives null.
        Assert.NotNull(await fresh.GetMutableRootAsync(Root1));
    }

    /// <summary>
    /// Worked rows: matching ignores case, and a quoted phrase must appear whole. ".pd" finds
    /// nothing, as a partial extension is not matched. "ects/docs" finds nothing, though
    /// path=cts/src matches mid-name. With ages 1, 10 and 20 days, latest is docs/report.pdf, 2 is
    /// Archive/report.pdf, 2-3 adds old.pdf, and per:name keeps the newest of each name.
    /// </summary>
    [Theory]
    [InlineData("REPORT", "Archive/report.pdf|Projects/docs/report.pdf|Projects/src/report final.txt")]
    [InlineData("\"report final\"", "Projects/src/report final.txt")]
    [InlineData("report .pdf", "Archive/report.pdf|Projects/docs/report.pdf")]
    [InlineData(".pd", "")]
    [InlineData("\\pro .pdf", "Projects/docs/report.pdf")]
    [InlineData("projects/do", "Projects/docs|Projects/docs/notes.txt|Projects/docs/report.pdf")]
    [InlineData("ects/docs", "")]
    [InlineData("path=cts/src .cs", "Projects/src/main.cs")]
    [InlineData("content=NEEDLE", "Projects/docs/notes.txt")]
    [InlineData(".pdf !\\archive", "Projects/docs/report.pdf")]
    [InlineData("pdf !report", "Archive/old.pdf")]
    [InlineData(".pdf pick:latest", "Projects/docs/report.pdf")]
    [InlineData(".pdf pick:2", "Archive/report.pdf")]
    [InlineData(".pdf pick:2-3", "Archive/old.pdf|Archive/report.pdf")]
    [InlineData(".pdf pick:oldest", "Archive/old.pdf")]
    [InlineData(".pdf pick:latest per:name", "Archive/old.pdf|Projects/docs/report.pdf")]
    public async Task QuickSearchOverASavedIndex(string query, string expected)
    {
        await ScanAndSaveAsync(Root1);

        Assert.Equal(expected, await QuickSearchAsync(query));
    }

    [Fact]
    public async Task QuickSearchLeavesOutExcludedFoldersAndStopsAtMaxResults()
    {
        await ScanAndSaveAsync(Root1);

        // Caps the results at 2; the rule-reason callback tags each returned row with "rule".
        var capped = await _store.SearchCatalogAsync(Root1, "report", default, 2, false, null, _ => "rule");

        // Excluding Archive drops Archive/report.pdf from the three report matches.
        Assert.Equal("Projects/docs/report.pdf|Projects/src/report final.txt", await QuickSearchAsync("report", Path.Combine(Root1, "Archive")));
        Assert.Equal(2, capped!.Count);
        Assert.All(capped, x => Assert.Equal("rule", x.RuleMatchReason));
    }

    [Fact]
    public async Task RemovalDeltaDropsADeletedFileFromLaterSearches()
    {
        await ScanAndSaveAsync(Root1);
        var added = new ScanNode { Name = "report new.txt", FullPath = Path.Combine(Root1, "Archive", "report new.txt") };

        // Removes one file from the catalogue in memory and marks the catalogue dirty until the
        // next save.
        _store.ApplySearchCatalogDelta(Root1, Array.Empty<ScanNode>(), new[] { Path.Combine(Root1, "Projects", "docs", "report.pdf") });
        Assert.True(_store.IsSearchCatalogDirty(Root1));
        Assert.Equal("Archive/report.pdf|Projects/src/report final.txt", await QuickSearchAsync("report"));

        // A removed folder takes its subtree; an upsert below it afterwards is seen again.
        _store.ApplySearchCatalogDelta(Root1, new[] { added }, new[] { Path.Combine(Root1, "Archive") });
        // Worked count for the next line: 11 scanned rows, less docs/report.pdf, less Archive and
        // its two files, plus report new.txt, makes 8. Removing Archive does not hide the upsert
        // below it in the same delta.
        Assert.Equal("Archive/report new.txt|Projects/src/report final.txt", await QuickSearchAsync("report"));
        Assert.Equal(8, (await _store.LoadSearchCatalogAsync(Root1))!.Items.Count);

        // A rescan and save replaces the catalogue and clears the dirty flag.
        await ScanAndSaveAsync(Root1);
        Assert.False(_store.IsSearchCatalogDirty(Root1));
        Assert.Equal("Archive/report.pdf|Projects/docs/report.pdf|Projects/src/report final.txt", await QuickSearchAsync("report"));
    }

    [Fact]
    public async Task FindNarrowsShownRowsWithTheMatcher()
    {
        var rows = (await ScanAndSaveAsync(Root1)).DescendantsAndSelf().ToList();

        // Narrows rows already in memory with the same matcher, without going to the store.
        var narrowed = QuickSearchPresentation.NarrowPathRows(rows, "report .pdf");

        Assert.Equal(new[] { "Archive/report.pdf", "Projects/docs/report.pdf" }, narrowed.Select(Rel).OrderBy(x => x));
        // A plain added term counts as an extra filter. Adding a pick: or per: modifier, or
        // extending an open quoted phrase, does not.
        Assert.True(QuickSearchPresentation.IsAdditionalFilter("report", "report .pdf"));
        Assert.False(QuickSearchPresentation.IsAdditionalFilter("report", "report pick:latest"));
        Assert.False(QuickSearchPresentation.IsAdditionalFilter("report", "report per:name"));
        Assert.False(QuickSearchPresentation.IsAdditionalFilter("\"report", "\"report final"));
    }

    [Fact]
    public async Task AllIndexedSnapshotOverTwoRootsHonoursExclusions()
    {
        await ScanAndSaveAsync(Root1);
        await ScanAndSaveAsync(Root2);
        var service = new AllIndexedSearchService(_store);
        string[] excluded = { Path.Combine(Root2, "Excluded") };

        // With Root2's Excluded folder left out, Root1's 6 files plus song.mp3 make 7 files and
        // 2100 + 1000 = 3100 bytes. The folders are Root1, Projects, src, docs, Archive, Root2 and
        // Music, also 7.
        var both = await service.LoadAsync(Folders(Root1, Root2), Array.Empty<CleanupRule>(), excluded);
        var single = await service.LoadAsync(Folders(Root2), Array.Empty<CleanupRule>(), excluded);

        Assert.Equal(2, both.IndexedRootCount);
        Assert.Equal(7, both.FileCount);
        Assert.Equal(3100, both.FileBytes);
        Assert.Equal(7, both.FolderCount);
        Assert.DoesNotContain(both.Items, x => x.Name == "secret.txt");
        Assert.True(both.TryGetFolder(Path.Combine(Root1, "Projects"), out var projects));
        Assert.Equal(1000, projects!.Node.SizeBytes);
        // One root takes the catalogue path, where the root's own total is counted again
        // without the excluded folder.
        Assert.Equal(1, single.FileCount);
        // Root2's own size is 1000, not 8000, because the 7000-byte Excluded folder is left out.
        Assert.Equal(1000, single.Items.Single(x => x.FullPath == IndexStore.NormalizePath(Root2)).SizeBytes);
    }

    [Fact]
    public async Task WarmedIndexOfOneRootOpensAsATree_LiveRowsIncluded()
    {
        await ScanAndSaveAsync(Root1);
        string added = Path.Combine(Root1, "Archive", "new.pdf");
        // The live row is added only to the catalogue, not to the saved tree.
        _store.ApplySearchCatalogDelta(Root1, new[] { new ScanNode { Name = "new.pdf", FullPath = added, SizeBytes = 550, FileCount = 1 } }, Array.Empty<string>());

        var snapshot = await new AllIndexedSearchService(_store).LoadAsync(Folders(Root1), Array.Empty<CleanupRule>());

        Assert.True(snapshot.TryGetFolder(Root1, out var root));
        Assert.Equal(new[] { "Archive", "Projects" }, root!.Node.Children.Select(x => x.Name));
        // Archive's children run 600, 550 and 500 bytes, so the live new.pdf sits between the
        // scanned files. The 11 scanned nodes plus new.pdf make the 12 counted next.
        Assert.Equal(new[] { "old.pdf", "new.pdf", "report.pdf" }, root.Node.Children[0].Children.Select(x => x.Name));
        Assert.Equal(12, root.Node.DescendantsAndSelf().Count());
        Assert.All(root.Node.DescendantsAndSelf().Skip(1), x => Assert.Contains(x, x.Parent!.Children));
    }

    [Fact]
    public async Task LiveViewRefreshKeepsTheScannedRootLeavesOutExclusionsAndNeedsPro()
    {
        await ScanAndSaveAsync(Root1);
        // Loads Root1's mutable root into the store's cache before any reload.
        await _store.GetMutableRootAsync(Root1);
        string docs = Path.Combine(Root1, "Projects", "docs");
        var settings = new AppSettings { IndexedFolders = Folders(Root1), ExcludedFolders = { Path.Combine(Root1, "Archive") } };
        // An empty licence folder starts a fresh trial, so this manager has Pro.
        var trial = new FolderSpaceLicenseManager(Directory.CreateDirectory(Path.Combine(_dir, "trial")).FullName);
        string ended = Directory.CreateDirectory(Path.Combine(_dir, "ended")).FullName;
        // A trial that began 20 days ago, which the reload below is expected to treat as giving no
        // Pro.
        File.WriteAllText(Path.Combine(ended, "license.json"), System.Text.Json.JsonSerializer.Serialize(
            new LicenseStateData { TrialStartedUtc = DateTime.UtcNow.AddDays(-20), LastSeenUtc = DateTime.UtcNow.AddDays(-20) }));
        Task<(ScanNode Root, ScanNode Current)?> Reload(FolderSpaceLicenseManager license)
            => IndexMaintenancePolicy.ReloadViewFromIndexAsync(_store, settings, license, Array.Empty<CleanupRule>(), Root1, docs);

        // Reloads Root1 with docs as the current folder.
        var view = (await Reload(trial))!.Value;

        Assert.Equal(IndexStore.NormalizePath(Root1), view.Root.FullPath);
        Assert.Equal(docs, view.Current.FullPath);
        // docs links up through Projects to the returned root.
        Assert.Same(view.Root, view.Current.Parent!.Parent);
        // Archive is excluded in settings, so the root keeps only Projects and its 1000 bytes.
        Assert.Equal(new[] { "Projects" }, view.Root.Children.Select(x => x.Name));
        Assert.Equal(1000, view.Root.SizeBytes);
        // Without Pro there is no view, and with saved indexes turned off there is none either.
        Assert.Null(await Reload(new FolderSpaceLicenseManager(ended)));
        settings.UseSavedIndexes = false;
        Assert.Null(await Reload(trial));
    }

    [Fact]
    public async Task MutableRootIsLinkedSharedAndSnapshotted()
    {
        await ScanAndSaveAsync(Root1);
        string projects = Path.Combine(Root1, "Projects");

        // Nothing is cached yet, so the snapshot call returns null instead of loading.
        Assert.Null(await _store.TrySnapshotCachedPathAsync(projects, Folders(Root1), true));
        var mutable = await _store.GetMutableRootAsync(Root1);
        // Opened in "direct children" view, the window may switch to "all below" without a reload.
        var directView = await _store.TrySnapshotCachedPathAsync(projects, Folders(Root1), false);
        var deep = await _store.TrySnapshotCachedPathAsync(projects, Folders(Root1), true);

        Assert.True(_store.TryGetCachedMutableRoot(Root1, out var cached));
        Assert.Same(mutable, cached);
        Assert.All(mutable!.Root.DescendantsAndSelf().Skip(1), x => Assert.Contains(x, x.Parent!.Children));
        // Each snapshot counts 7 nodes: Projects, src, main.cs, report final.txt, docs, report.pdf
        // and notes.txt.
        Assert.Equal(7, directView!.Root.DescendantsAndSelf().Count());
        Assert.Equal(7, deep!.Root.DescendantsAndSelf().Count());
        // Releasing every root except none empties the cache.
        _store.ReleaseRecentRootsExcept(Array.Empty<string>());
        Assert.False(_store.TryGetCachedMutableRoot(Root1, out _));
    }

    [Fact]
    public async Task AutocompleteSuggestsFoldersFromScanAndSavedIndex()
    {
        // Root1 is only scanned, not saved, so its folders can come only from the current scan;
        // Root2 is saved.
        var scanned = await new FolderScanner().ScanAsync(Root1, null, null, false, default);
        await ScanAndSaveAsync(Root2);
        var service = new FolderPathAutocompleteService(_store);
        Task<IReadOnlyList<FolderPathSuggestion>> Suggest(string query, bool saved, params string[] excluded)
            => service.SearchAsync(query, scanned, Folders(Root2), saved, excluded, false, 40, default);

        var docs = await Suggest("\\docs", true);
        var music = await Suggest("mus", true);

        // docs is 300 + 400 = 700 bytes and comes from the scan.
        Assert.Equal(new[] { (Path.Combine(Root1, "Projects", "docs"), 700L, "Current scan") }, docs.Select(x => (x.FullPath, x.SizeBytes, x.Source)));
        Assert.Equal(new[] { Path.Combine(Root2, "Music") }, music.Where(x => x.Source == "Saved index").Select(x => x.FullPath));
        // With saved indexes off, Root2's Music cannot be suggested, and Root1 has no match.
        Assert.Empty(await Suggest("mus", false));
        Assert.Empty(await Suggest("zzz", true));
        Assert.Empty(await Suggest("excl", true, Path.Combine(Root2, "Excluded")));
        // Shorter paths and leaf matches rank first.
        Assert.Equal(Path.Combine(Root1, "Projects"), (await Suggest("projects", true))[0].FullPath);
    }

    [Theory]
    // query, name only, name+extension, fast candidate, incomplete extension, requires path, non-path constraint, prefixes
    [InlineData("report final", true, false, true, false, false, true, null)]
    [InlineData("report .pd", false, true, true, true, false, true, null)]
    [InlineData("report .pdf ", false, true, true, false, false, true, null)]
    [InlineData("!.pd", false, true, false, false, false, true, null)]
    [InlineData("\\pro src/ma .cs", false, false, true, true, true, true, "pro,src,ma")]
    [InlineData("\\pro", false, false, true, false, true, false, "pro")]
    [InlineData("C:\\Users", false, false, true, false, true, false, null)]
    [InlineData("path=docs", false, false, false, false, true, false, null)]
    [InlineData("content=x report", false, false, false, false, true, true, null)]
    [InlineData("report pick:latest", false, false, false, false, false, true, null)]
    public void QueryShapes(string query, bool nameOnly, bool nameAndExtension, bool candidate, bool incomplete, bool requiresPath, bool nonPath, string? prefixes)
    {
        // Each predicate is checked on its own, so one row fixes all eight answers for one query.
        Assert.Equal(nameOnly, SearchQueryMatcher.IsNameOnlyQuery(query));
        Assert.Equal(nameAndExtension, SearchQueryMatcher.IsFastNameAndExtensionQuery(query));
        Assert.Equal(candidate, SearchQueryMatcher.IsFastNameCandidateQuery(query));
        Assert.Equal(incomplete, SearchQueryMatcher.IsIncompleteShorthandExtension(query));
        Assert.Equal(requiresPath, SearchQueryMatcher.RequiresPath(query));
        Assert.Equal(nonPath, SearchQueryMatcher.HasNonPathConstraint(query));
        var fast = SearchQueryMatcher.GetFastPathPrefixes(query);
        Assert.Equal(prefixes, fast is null ? null : string.Join(",", fast));
    }

    [Theory]
    [InlineData("pick:latest", 1, 1, false)]
    [InlineData("x PICK:oldest", 1, 1, true)]
    [InlineData("pick:3", 3, 3, false)]
    [InlineData("pick:3-5", 3, 5, false)]
    [InlineData("pick:5-3", 0, 0, false)]
    [InlineData("pick:0", 0, 0, false)]
    [InlineData("pick:", 0, 0, false)]
    [InlineData("\"pick:latest\"", 0, 0, false)]
    public void PickSelections(string query, int start, int end, bool oldest)
    {
        // A reversed range, zero, an empty value or a pick: inside quotes gives no selection,
        // shown by a start of 0. The keyword is matched in any case.
        var pick = SearchQueryMatcher.GetPickSelection(query);

        Assert.Equal(start == 0 ? null : new SearchQueryMatcher.SearchPickSelection(start, end, oldest), pick);
    }

    [Theory]
    [InlineData("pick:latest per:name", true, true, false)]
    [InlineData("per:name", true, true, false)]
    [InlineData("pick:latest per:size", true, false, true)]
    [InlineData("pick:latest", false, false, false)]
    public void PerModifiers(string query, bool hasPer, bool perName, bool unsupported)
    {
        // per:size counts as a per modifier but is unsupported; per:name is accepted even without
        // pick.
        Assert.Equal(hasPer, SearchQueryMatcher.HasPerModifier(query));
        Assert.Equal(perName, SearchQueryMatcher.UsesPerNameGrouping(query));
        Assert.Equal(unsupported, SearchQueryMatcher.HasUnsupportedPerGrouping(query));
    }

    [Theory]
    [InlineData("ab !report", null)]
    [InlineData("report ab .pdf \\src", "report,ab,.pdf")]
    public void IndexedNameLiteralsComeOnlyFromPositiveNameTerms(string query, string? expected)
    {
        // The path term \src gives no literal, and for "ab !report" the result is null.
        var literals = SearchQueryMatcher.GetIndexedNameLiterals(query);

        Assert.Equal(expected, literals is null ? null : string.Join(",", literals));
        // The negated .txt is skipped in favour of the positive .pdf.
        Assert.Equal(".pdf", SearchQueryMatcher.GetPositiveLiteralExtension("!.txt report .pdf"));
    }

    [Fact]
    public async Task CompiledFormsAgreeOnEveryRow()
    {
        var rows = (await ScanAndSaveAsync(Root1)).DescendantsAndSelf().ToList();
        foreach (string query in new[] { "report", ".pdf !old", "\\pro !.cs", "projects/do", "path=archive", "\"final\"", "!.", "pick:latest" })
        {
            // Three compiled forms: one over a node, one over name, path and directory flag, and a
            // pre-filter that sees only name and directory flag.
            var node = SearchQueryMatcher.Compile(query);
            var flat = SearchQueryMatcher.CompileFlat(query);
            var pre = SearchQueryMatcher.CompileNonPathPreFilter(query);
            foreach (var row in rows)
            {
                bool full = flat(row.Name, row.FullPath, row.IsDirectory);
                // The node and flat forms must give the same answer for every row.
                Assert.Equal(full, node(row));
                // The pre-filter may pass more, never fewer.
                Assert.True(!full || pre(row.Name, row.IsDirectory), query + " " + row.FullPath);
            }
        }
    }
}
