using System.Windows;
using System.Windows.Input;

namespace FolderSpaceDetective.Services;

public sealed class GlobalHotkeyService : IDisposable
{
    public bool Register(Window owner, string gesture, Action onPressed, out string error) => throw new NotImplementedException();
    public void Unregister() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
    public static bool MatchesGesture(string gesture, KeyEventArgs e) => throw new NotImplementedException();
    public static bool MatchesLocalGesture(string gesture, KeyEventArgs e) => throw new NotImplementedException();
    public static bool TryNormalizeGesture(string value, out string normalized, out string error) => throw new NotImplementedException();
    public static bool TryNormalizeLocalGesture(string value, out string normalized, out string error) => throw new NotImplementedException();
    public static string FormatGesture(ModifierKeys modifiers, Key key) => throw new NotImplementedException();
}
