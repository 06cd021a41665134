namespace FolderSpaceDetective.Services;

public sealed partial class FastNtfsIndex
{
    private Task RunVolumeAsync(Volume v, CancellationToken token) => throw new NotImplementedException();
}
