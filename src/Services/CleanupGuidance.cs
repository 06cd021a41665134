using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO.Pipes;
using System.Security.Principal;
using Microsoft.VisualBasic.FileIO;
using WinFormsCheckBox = System.Windows.Forms.CheckBox;
using Microsoft.Win32;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;

namespace FolderSpaceDetective.Services;

/// <summary>
/// Describes how safe a cleanup suggestion is, why, and what to do about it.
/// </summary>
public sealed record CleanupGuidance(CleanupGuidanceLevel Level, string Label, string Reason, string RecommendedAction, bool CanDirectCleanup)
{
    /// <summary>
    /// Any level not matched above, including ones added later, shows as Protected.
    /// </summary>
    public string Display => Level switch
    {
        CleanupGuidanceLevel.UsuallySafe => "Usually safe — " + Label,
        CleanupGuidanceLevel.ReviewFirst => "Review first — " + Label,
        CleanupGuidanceLevel.Managed => "Use app/Windows — " + Label,
        _ => "Protected — " + Label
    };
}

public enum CleanupGuidanceLevel
{
    UsuallySafe,
    ReviewFirst,
    Managed,
    Protected
}
