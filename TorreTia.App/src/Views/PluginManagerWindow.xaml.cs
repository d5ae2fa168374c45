/*
 * Shows the plugins loaded in this session beside the DLL files found in the plugins folder, and
 * lets the user install, remove or browse those files. The grids come from PluginManager's session
 * data, while the file list is read from disk, so the two can differ until restart. Each handler
 * that changes the folder calls RefreshList afterwards to re-read both. File errors go to a
 * message box or the status text rather than propagating.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using TorreTia.App.Services;

namespace TorreTia.App.Views;

public partial class PluginManagerWindow : Window
{
    private readonly PluginManager _manager;

    public PluginManagerWindow(PluginManager manager)
    {
        InitializeComponent();
        _manager = manager;
        Services.WindowPlacementService.Attach(this, "PluginManager");
        RefreshList();
    }

    private void RefreshList()
    {
        // Each source is copied with ToList, so the grids bind to a snapshot; timings are sorted
        // slowest first.
        LoadedGrid.ItemsSource = _manager.LoadedPlugins.ToList();
        TimingsGrid.ItemsSource = _manager.StartupTimings.OrderByDescending(t => t.Milliseconds).ToList();
        FailureGrid.ItemsSource = _manager.FailedPlugins.ToList();

        try
        {
            // Creating the folder first means a first run lists an empty folder instead of failing
            // in EnumerateFiles.
            Directory.CreateDirectory(PluginManager.PluginsFolder);
            // Only the names of top-level DLLs are listed, so Remove_Click can rebuild the full
            // path by joining a name to the folder.
            FilesList.ItemsSource = Directory
                .EnumerateFiles(PluginManager.PluginsFolder, "*.dll", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .OrderBy(x => x!)
                .ToArray();
        }
        catch (Exception ex)
        {
            FilesList.ItemsSource = Array.Empty<string>();
            StatusText.Text = "Could not inspect the plugins folder: " + ex.GetBaseException().Message;
        }

        // These counts and durations describe what the manager loaded at startup, not the files
        // currently listed.
        SummaryText.Text =
            $"{_manager.LoadedPlugins.Count} plugin(s) loaded at startup • {_manager.FailedPlugins.Count} failure(s). " +
            $"Plugin scan: {_manager.LastScanDuration.TotalMilliseconds:F0} ms; initialization: {_manager.LastInitializationDuration.TotalMilliseconds:F0} ms. " +
            "Installing or removing DLL files requires restarting TorreTia. The loaded list reflects the current session.";
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select a TorreTia plugin DLL",
            Filter = "Plugin libraries (*.dll)|*.dll",
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, and anything other than true cancels, including a
        // dialog closed without choosing.
        if (dialog.ShowDialog(this) != true) return;

        // Only the file name is kept, so a DLL named like an installed one targets the same file
        // and needs the replace confirmation below.
        var destination = Path.Combine(PluginManager.PluginsFolder, Path.GetFileName(dialog.FileName));
        if (File.Exists(destination) &&
            MessageBox.Show(this, "Replace the existing plugin DLL? The change takes effect after restart.", "Replace plugin",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(PluginManager.PluginsFolder);
            // When the chosen file already is the destination, the copy is skipped, since copying
            // a file onto itself fails. The comparison ignores case, as Windows paths do.
            if (!string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
                File.Copy(dialog.FileName, destination, true);
            StatusText.Text = "Plugin DLL installed. Restart TorreTia to load it. Only install plugins from publishers you trust.";
            RefreshList();
            StatusText.Text = "Installed " + Path.GetFileName(destination) + ". Restart TorreTia to load it.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not install plugin", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The pattern also handles no selection, where SelectedItem is null.
        if (FilesList.SelectedItem is not string fileName)
        {
            StatusText.Text = "Select a DLL under Installed files first.";
            return;
        }

        var path = Path.Combine(PluginManager.PluginsFolder, fileName);
        if (MessageBox.Show(this, "Remove " + fileName + " from the plugins folder? It may stay active until TorreTia restarts.",
                "Remove plugin DLL", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            File.Delete(path);
            RefreshList();
            StatusText.Text = "Removed " + fileName + ". Restart TorreTia to apply the change.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not remove plugin", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(PluginManager.PluginsFolder);
            // The folder path is quoted so a path containing spaces reaches Explorer as one
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + PluginManager.PluginsFolder + "\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open folder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshList();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
