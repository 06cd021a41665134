namespace FolderSpaceDetective.Services;

public enum PathAutocompleteDownAction
{
    RefreshThenFocusFirst,
    FocusFirst
}

/// <summary>
/// Down in the path box moves into the suggestion list. A closed or empty list is refreshed
/// first, so Down also asks for suggestions when none are shown yet.
/// </summary>
public static class PathAutocompleteKeyboardPolicy
{
    public static PathAutocompleteDownAction GetDownAction(bool popupOpen, int itemCount)
    {
        return popupOpen && itemCount > 0
            ? PathAutocompleteDownAction.FocusFirst
            : PathAutocompleteDownAction.RefreshThenFocusFirst;
    }
}
