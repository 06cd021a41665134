/*
 * Lets the user edit a list of excluded folder paths and a recycle-bin flag, starting from
 * AppSettings values. Typed and browsed paths both go through AddPath, which normalizes them and
 * skips case-insensitive duplicates before adding them to the observable list bound to the list
 * box. ExcludedFolders and ExcludeWindowsRecycleBin stay empty and false until Save fills them and
 * sets DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using FolderSpaceDetective.Models;
using FolderSpaceDetective.Services;
using Microsoft.Win32;

namespace FolderSpaceDetective;

public partial class ExcludedFoldersWindow : Window
{
    private readonly ObservableCollection<string> _folders;

    public IReadOnlyList<string> ExcludedFolders { get; private set; } = Array.Empty<string>();

    public bool ExcludeWindowsRecycleBin { get; private set; }

    public ExcludedFoldersWindow(AppSettings settings)
    {
        InitializeComponent();
        _folders = new ObservableCollection<string>(PathExclusionService.NormalizeExcludedFolders(settings.ExcludedFolders));
        ExcludedFoldersList.ItemsSource = _folders;
        ExcludeRecycleBinCheckBox.IsChecked = settings.ExcludeWindowsRecycleBin;
    }

    private void AddPath_Click(object sender, RoutedEventArgs e)
    {
        AddPath(ExcludedPathTextBox.Text);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose a folder to exclude",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            AddPath(dialog.FolderName);
        }
    }

    private void AddPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        string normalized;
        // If NormalizePath throws, any exception becomes a warning and the path is dropped.
        try
        {
            normalized = IndexStore.NormalizePath(path);
        }
        catch
        {
            MessageBox.Show(this, "That folder path is invalid.", "Excluded Folders", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // "C:\Temp" and "c:\temp" count as the same path, so the existing entry is selected rather
        // than added again.
        var existing = _folders.FirstOrDefault(x => string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            ExcludedFoldersList.SelectedItem = existing;
            return;
        }

        _folders.Add(normalized);
        ExcludedFoldersList.SelectedItem = normalized;
        // The text is cleared only after a successful add, so invalid or duplicate text stays in
        // the box for editing.
        ExcludedPathTextBox.Clear();
    }

    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        if (ExcludedFoldersList.SelectedItem is string path)
        {
            _folders.Remove(path);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The final list goes through the service's normalization again before it is exposed.
        ExcludedFolders = PathExclusionService.NormalizeExcludedFolders(_folders);
        ExcludeWindowsRecycleBin = ExcludeRecycleBinCheckBox.IsChecked == true;
        DialogResult = true;
    }
}
