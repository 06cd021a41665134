using FolderSpaceDetective.Models;
using Xunit;

namespace FolderSpaceDetective.Tests;

public class SmokeTests
{
    [Fact]
    public void DescendantsAndSelf_IncludesTheNode()
    {
        var root = new ScanNode { Name = "r", FullPath = "r", IsDirectory = true };
        root.Children.Add(new ScanNode { Name = "f", FullPath = "r/f" });
        Assert.Equal(2, root.DescendantsAndSelf().Count());
    }
}
