using FolderSpaceDetective.Services;
using Xunit;

namespace FolderSpaceDetective.Tests;

public class WindowPolicyTests
{
    // Down in the path box: only an open list with entries is entered directly; a closed or empty
    // one is refreshed first (MainWindow.PathTextBox_KeyDown).
    [Theory]
    [InlineData(true, 3, PathAutocompleteDownAction.FocusFirst)]
    [InlineData(true, 0, PathAutocompleteDownAction.RefreshThenFocusFirst)]
    [InlineData(false, 3, PathAutocompleteDownAction.RefreshThenFocusFirst)]
    public void PathBoxDownRefreshesUnlessSuggestionsAreShown(bool popupOpen, int itemCount, PathAutocompleteDownAction expected)
    {
        Assert.Equal(expected, PathAutocompleteKeyboardPolicy.GetDownAction(popupOpen, itemCount));
    }
}
