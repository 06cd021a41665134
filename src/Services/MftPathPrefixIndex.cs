/*
 * Builds lookup tables over id-keyed file records so name and path-prefix searches start from a
 * small candidate set rather than every record. Build or TryLoadCache creates the fixed tables,
 * and SaveCache writes them back in the order TryLoadCache reads. The only mutable state is a
 * concurrent set of changed ids, filled by ApplyChanges and ApplyChangedIds and fed into both
 * search methods, so records changed after the tables were made are still considered. Results are
 * candidates, not confirmed matches.
 */
using System.Collections.Concurrent;
using System.IO;

namespace FolderSpaceDetective.Services;

public sealed class MftPathPrefixIndex
{
    /// <summary>
    /// Uppercased first three characters of each name (fewer for short names) mapped to the ids of
    /// records whose names start that way.
    /// </summary>
    private readonly Dictionary<string, ulong[]> _prefix;
    private readonly Dictionary<ulong, ulong[]> _children;
    /// <summary>
    /// Gram hash to positions in _nameIds rather than ids; each position appears at most once per
    /// gram.
    /// </summary>
    private readonly Dictionary<ushort,int[]> _nameGrams;
    private readonly ulong[] _nameIds;
    private readonly IReadOnlyDictionary<ulong,string> _ancestorAnchors;
    /// <summary>
    /// Used as a set; the byte is ignored, and nothing in this class removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, byte> _changedIds = new();

    private MftPathPrefixIndex(Dictionary<string, ulong[]> prefix, Dictionary<ulong, ulong[]> children, IReadOnlyDictionary<ulong,string> ancestorAnchors, Dictionary<ushort,int[]> nameGrams, ulong[] nameIds)
    { _prefix = prefix; _children = children; _ancestorAnchors = ancestorAnchors; _nameGrams = nameGrams; _nameIds = nameIds; }

    public static MftPathPrefixIndex Build(ConcurrentDictionary<ulong, NtfsFileRecord> entries, CancellationToken cancellationToken = default, IReadOnlyDictionary<ulong,string>? ancestorAnchors = null)
    {
        var prefix = new Dictionary<string, List<ulong>>(StringComparer.Ordinal);
        var children = new Dictionary<ulong, List<ulong>>();
        var grams = new Dictionary<ushort,List<int>>();
        var nameIds = new List<ulong>(entries.Count);
        // mark[g] holds the stamp of the last name that added gram g, so a repeated gram is listed
        // once per name; stamp is offset + 1 so the zeroed array never matches the first name.
        var mark = new int[65536]; int n = 0;
        foreach (var kvp in entries)
        {
            if ((n++ & 8191) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            var rec = kvp.Value; int nameOffset = nameIds.Count; nameIds.Add(kvp.Key); int stamp = nameOffset + 1;
            // Names shorter than three characters add no grams, so NameCandidates can only return
            // them through the changed set.
            for (int i = 0; i + 2 < rec.Name.Length; i++)
            { ushort g = Gram(rec.Name[i], rec.Name[i + 1], rec.Name[i + 2]); if (mark[g] != stamp) { mark[g] = stamp; if (!grams.TryGetValue(g, out var ids)) grams[g] = ids = []; ids.Add(nameOffset); } }
            if (rec.Name.Length > 0) { var key = Key(rec.Name); if (!prefix.TryGetValue(key, out var ids)) prefix[key] = ids = []; ids.Add(kvp.Key); }
            if (rec.ParentId != kvp.Key) { if (!children.TryGetValue(rec.ParentId, out var ids)) children[rec.ParentId] = ids = []; ids.Add(kvp.Key); }
        }
        return new MftPathPrefixIndex(prefix.ToDictionary(p=>p.Key,p=>p.Value.ToArray(),StringComparer.Ordinal), children.ToDictionary(p=>p.Key,p=>p.Value.ToArray()), ancestorAnchors?? new Dictionary<ulong,string>(), grams.ToDictionary(p=>p.Key,p=>p.Value.ToArray()), nameIds.ToArray());
    }

    private static ushort Gram(char a, char b, char c)
    {
        // Xors in and multiplies each uppercased character with wrapping 32-bit arithmetic, then
        // folds the high half into the low half for the 16-bit result; distinct grams can collide.
        int h = (((-2128831035 ^ char.ToUpperInvariant(a)) * 16777619 ^ char.ToUpperInvariant(b)) * 16777619 ^ char.ToUpperInvariant(c)) * 16777619;
        return (ushort)(h ^ (h >>> 16));
    }

    /// <summary>
    /// Lazy, so cancellation checks run only during enumeration. Yields each changed id first, then
    /// the ids in the single smallest gram list across all literals, without duplicates; because
    /// one gram is used and hashes collide, names may not contain the literals.
    /// </summary>
    public IEnumerable<ulong> NameCandidates(IReadOnlyList<string> literals, CancellationToken cancellationToken = default)
    {
        int[]? rarest = null;
        foreach (var literal in literals)
        {
            for (int i = 0; i + 2 < literal.Length; i++)
            {
                ushort g = Gram(literal[i], literal[i + 1], literal[i + 2]);
                var ids = _nameGrams.GetValueOrDefault(g, Array.Empty<int>());
                if (rarest == null || ids.Length < rarest.Length) rarest = ids;
                // An empty list means no indexed name has that gram, so nothing can shrink
                // further; only changed ids follow. Example: for "report" and "xq", grams REP,
                // EPO, POR, ORT compete and "xq" is too short to count.
                if (rarest.Length == 0) break;
            }
            if (rarest != null && rarest.Length == 0) break;
        }
        var seen = new HashSet<ulong>(); int examined = 0;
        foreach (var id in _changedIds.Keys)
        {
            if ((examined++ & 2047) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            if (seen.Add(id)) yield return id;
        }
        if (rarest == null) yield break;
        foreach (var offset in rarest)
        {
            if ((examined++ & 2047) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            ulong id = _nameIds[offset];
            if (seen.Add(id)) yield return id;
        }
    }

    /// <summary>
    /// Returns null when the file is missing, the header disagrees with the snapshot length and
    /// ticks, or any read or check fails; only cancellation escapes.
    /// </summary>
    public static MftPathPrefixIndex? TryLoadCache(string cachePath, long snapshotLength, long snapshotTicks, IReadOnlyDictionary<ulong,string> anchors, CancellationToken token = default)
    {
        // Bounds each stored count before it sizes an array, so a corrupt file cannot request a
        // negative or huge allocation.
        static int Count(BinaryReader reader, int max)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > max) throw new InvalidDataException("Invalid lookup size.");
            return count;
        }
        if (!File.Exists(cachePath)) return null;
        try
        {
            using var fs = new FileStream(cachePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1048576, FileOptions.SequentialScan);
            using var reader = new BinaryReader(fs);
            if (reader.ReadInt32() != 0x584C5346 || reader.ReadInt32() != 1 || reader.ReadInt64() != snapshotLength || reader.ReadInt64() != snapshotTicks) return null;
            int idCount = Count(reader, 20_000_000);
            var nameIds = new ulong[idCount];
            for (int i = 0; i < idCount; i++) { if ((i & 8191) == 0) token.ThrowIfCancellationRequested(); nameIds[i] = reader.ReadUInt64(); }
            var prefix=new Dictionary<string,ulong[]>(StringComparer.Ordinal); int prefixCount=Count(reader,1_000_000);
            for(int i=0;i<prefixCount;i++) { if ((i & 1023) == 0) token.ThrowIfCancellationRequested(); string key=reader.ReadString(); int c=Count(reader,idCount); var ids=new ulong[c]; for(int j=0;j<c;j++) ids[j]=reader.ReadUInt64(); if(!prefix.TryAdd(key,ids)) throw new InvalidDataException("Duplicate prefix."); }
            var children=new Dictionary<ulong,ulong[]>(); int childCount=Count(reader,idCount);
            for(int i=0;i<childCount;i++) { if ((i & 1023) == 0) token.ThrowIfCancellationRequested(); ulong key=reader.ReadUInt64(); int c=Count(reader,idCount); var ids=new ulong[c]; for(int j=0;j<c;j++) ids[j]=reader.ReadUInt64(); if(!children.TryAdd(key,ids)) throw new InvalidDataException("Duplicate parent."); }
            var grams=new Dictionary<ushort,int[]>(); int gramCount=Count(reader,65536);
            // Gram entries index nameIds, so each is checked against idCount before any lookup can
            // use it.
            for(int i=0;i<gramCount;i++) { if ((i & 255) == 0) token.ThrowIfCancellationRequested(); ushort gram=reader.ReadUInt16(); int c=Count(reader,idCount); var ids=new int[c]; for(int j=0;j<c;j++){int id=reader.ReadInt32(); if(id<0||id>=idCount)throw new InvalidDataException("Invalid ID offset."); ids[j]=id;} if(!grams.TryAdd(gram,ids)) throw new InvalidDataException("Duplicate trigram."); }
            var result=new MftPathPrefixIndex(prefix,children,anchors,grams,nameIds); int changes=Count(reader,idCount);
            for(int i=0;i<changes;i++) { if ((i & 8191) == 0) token.ThrowIfCancellationRequested(); result._changedIds[reader.ReadUInt64()]=0; }
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Everything goes to a uniquely named temporary file, flushed to disk, and only then replaces
    /// cachePath, so a failed or cancelled write never leaves a partial cache there; the finally
    /// removes the leftover temporary file.
    /// </summary>
    public void SaveCache(string cachePath, long snapshotLength, long snapshotTicks, CancellationToken token = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!); string tmp = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576, FileOptions.SequentialScan))
            using (var writer = new BinaryWriter(fs))
            {
                writer.Write(0x584C5346); writer.Write(1); writer.Write(snapshotLength); writer.Write(snapshotTicks);
                writer.Write(_nameIds.Length); foreach(var id in _nameIds) writer.Write(id);
                writer.Write(_prefix.Count); int counter=0; foreach(var item in _prefix){ if ((counter++ & 1023) == 0) token.ThrowIfCancellationRequested(); writer.Write(item.Key); writer.Write(item.Value.Length); foreach(var id in item.Value) writer.Write(id);}
                writer.Write(_children.Count); counter=0; foreach(var item in _children){ if ((counter++ & 1023) == 0) token.ThrowIfCancellationRequested(); writer.Write(item.Key); writer.Write(item.Value.Length); foreach(var id in item.Value) writer.Write(id);}
                writer.Write(_nameGrams.Count); counter=0; foreach(var item in _nameGrams){ if ((counter++ & 255) == 0) token.ThrowIfCancellationRequested(); writer.Write(item.Key); writer.Write(item.Value.Length); foreach(var id in item.Value) writer.Write(id);}
                // Snapshotting the keys keeps the written count equal to the ids that follow even
                // while changes arrive.
                var changes=_changedIds.Keys.ToArray(); writer.Write(changes.Length); foreach(var id in changes) writer.Write(id);
                writer.Flush(); fs.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            File.Move(tmp, cachePath, true);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    public void ApplyChangedIds(IEnumerable<ulong> ids)
    {
        foreach(var id in ids) _changedIds[id]=0;
    }
    /// <summary>
    /// Example: "report.txt" gives "REP", "ab" gives "AB".
    /// </summary>
    private static string Key(string name) => name.Substring(0, Math.Min(3, name.Length)).ToUpperInvariant();

    public void ApplyChanges(IReadOnlyList<NtfsIdChange> changes)
    {
        foreach (var change in changes) _changedIds[change.Id] = 0;
    }

    /// <summary>
    /// Only grows until a new index is built, since nothing here clears the set.
    /// </summary>
    public int PendingChangeCount => _changedIds.Count;

    /// <summary>
    /// Depth-first walk seeded by changed ids, anchors with a path segment starting with the rarest
    /// prefix, and records whose name starts with it; yields ids present in entries, and each
    /// directory reached adds all its descendants.
    /// </summary>
    public IEnumerable<ulong> Candidates(
        IReadOnlyList<string> prefixes,
        ConcurrentDictionary<ulong, NtfsFileRecord> entries,
        CancellationToken cancellationToken = default)
    {
        if (prefixes.Count == 0) yield break;
        // Only the prefix expected to match fewest names seeds the search; the others are not
        // applied here.
        var rarest = prefixes.OrderBy(EstimateCount).First();
        var visited = new HashSet<ulong>(); var stack = new Stack<ulong>();
        foreach(var id in _changedIds.Keys) stack.Push(id);
        foreach (var anchor in _ancestorAnchors)
            if (anchor.Value.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Any(part => part.StartsWith(rarest, StringComparison.OrdinalIgnoreCase)))
                stack.Push(anchor.Key);
        var key = Key(rarest);
        // A three-character key is one bucket lookup; a shorter one, e.g. "Do" giving "DO",
        // gathers every bucket starting with it, such as "DOC" and "DOW".
        IEnumerable<ulong> initialIds = key.Length == 3
            ? _prefix.TryGetValue(key, out var matches) ? matches : Array.Empty<ulong>()
            : _prefix.Where(group => group.Key.StartsWith(key, StringComparison.Ordinal)).SelectMany(group => group.Value);
        // Buckets only cover three characters, so "docu" keeps "Documents" but drops "Dock" from
        // the same bucket.
        foreach (var id in initialIds)
            if (entries.TryGetValue(id, out var candidate) &&
                candidate.Name.StartsWith(rarest, StringComparison.OrdinalIgnoreCase))
                stack.Push(id);
        int processed = 0;
        while(stack.TryPop(out var id))
        {
            if ((processed++ & 2047) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            if(!visited.Add(id))continue;
            if(!entries.TryGetValue(id,out var record))
            {
                // Ids missing from entries are dropped, except anchors, whose children are still
                // pushed so descendants stay reachable.
                if(_ancestorAnchors.ContainsKey(id) &&_children.TryGetValue(id,out var c)) foreach(var child in c)stack.Push(child);
                continue;
            }
            yield return id; if (record.IsDirectory && _children.TryGetValue(id, out var children)) foreach (var child in children) stack.Push(child);
        }
    }

    /// <summary>
    /// Uses the same bucket choice as Candidates and sums bucket sizes; a missing bucket estimates
    /// 0, so that prefix sorts first.
    /// </summary>
    private long EstimateCount(string prefix) { var key = Key(prefix); if(key.Length==3)return _prefix.TryGetValue(key,out var ids)?ids.Length:0; long c=0; foreach(var g in _prefix)if(g.Key.StartsWith(key,StringComparison.Ordinal))c+=g.Value.Length; return c; }
}
