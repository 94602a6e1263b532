/*
 * Code-behind for the main window that forwards user actions to one shared view model. Dropped
 * files and picker results are turned into local paths and passed to AddFiles. Each button handler
 * calls a single view model method. Per-row buttons find their FileItem through their DataContext.
 * Closing always saves settings, and if a conversion is running it cancels it, waits for it to
 * stop, and then closes again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VkConverter.ViewModels;

namespace VkConverter;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow() : this(new MainViewModel()) { }

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        // The bindings in the XAML and these handlers use the same view model instance.
        DataContext = _vm = vm;

        // ドラッグ&ドロップは、ウィンドウ全体で受ける
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);

        Closing += async (_, e) =>
        {
            _vm.SaveSettings();
            if (!_vm.IsConverting) return;

            // 変換中に閉じようとしたら、グレースフルに止めてから閉じ直す
            e.Cancel = true;
            _vm.Cancel();
            while (_vm.IsConverting) await Task.Delay(50);
            // This second Close raises Closing again; IsConverting is now false, so the handler
            // saves settings once more and lets the window close.
            Close();
        };
    }

    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        // The window accepts a drop as a copy only when the dragged data contains files; anything
        // else shows as not droppable.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        if (files is null) return;
        // TryGetLocalPath returns null for items with no local path, and OfType<string> drops
        // those nulls, so only real file paths reach AddFiles.
        _vm.AddFiles(files.Select(f => f.TryGetLocalPath()).OfType<string>());
        e.Handled = true;
    }

    private async void AddClick(object? sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "変換する動画を選ぶ",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("動画")
                {
                    Patterns =
                    [
                        "*.mp4", "*.mov", "*.m4v", "*.mkv", "*.avi",
                        "*.webm", "*.wmv", "*.mpg", "*.mpeg", "*.ts",
                        "*.gif", "*.mjpeg", "*.mjpg"
                    ]
                },
                FilePickerFileTypes.All
            ]
        });
        // Picked files are filtered the same way as dropped ones, so items with no local path are
        // skipped.
        _vm.AddFiles(picked.Select(f => f.TryGetLocalPath()).OfType<string>());
    }

    private void ClearClick(object? sender, RoutedEventArgs e)
    {
        _vm.ClearFinished();
    }

    private static FileItem? ItemOf(object? sender)
    {
        // Row buttons inherit the row's FileItem as DataContext; null is returned when the sender
        // is not a control or its context is another type, and the callers then do nothing.
        return (sender as Control)?.DataContext as FileItem;
    }

    private void RemoveClick(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) _vm.Remove(item);
    }

    private async void RedoClick(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) await _vm.RedoAsync(item);
    }

    private async void LowerQualityClick(object? sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) await _vm.RedoWithLowerQualityAsync(item);
    }

    private async void ConvertClick(object? sender, RoutedEventArgs e)
    {
        await _vm.ConvertPendingAsync();
    }

    private void CancelClick(object? sender, RoutedEventArgs e)
    {
        _vm.Cancel();
    }

    private void RelocateClick(object? sender, RoutedEventArgs e)
    {
        _vm.RelocateFfmpeg();
    }

    private void ClearOutputClick(object? sender, RoutedEventArgs e)
    {
        _vm.OutputDirectory = "";
    }

    private async void BrowseOutputClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "保存先のフォルダを選ぶ"
        });
        // Only the first chosen folder is used, and a folder with no local path leaves the setting
        // unchanged.
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
            _vm.OutputDirectory = path;
    }

    private void OpenFolderClick(object? sender, RoutedEventArgs e)
    {
        // 最初に入れられたファイルでも、終わらせた動画でも、見に行けるように。
        var folder = _vm.FolderToOpen;
        // The folder is taken from FolderToOpen first, then from the selected item's directory,
        // then from the first item's directory.
        if (folder is null && (_vm.SelectedItem ?? _vm.Items.FirstOrDefault()) is { } item)
            folder = Path.GetDirectoryName(item.Path);
        // GetDirectoryName can return null, for example for a root path, so a missing or vanished
        // folder simply does nothing.
        if (folder is null || !Directory.Exists(folder)) return;

        OpenFolder(folder);
    }

    public static void OpenFolder(string folder)
    {
        // Windows uses explorer.exe, macOS uses open, and any other system uses xdg-open.
        var program = OperatingSystem.IsWindows() ? "explorer.exe"
            : OperatingSystem.IsMacOS() ? "open" : "xdg-open";
        try
        {
            // ArgumentList に入れるので、空白や日本語が入っても崩れない。
            var psi = new ProcessStartInfo(program) { UseShellExecute = false };
            psi.ArgumentList.Add(folder);
            // Dispose only frees this process handle; it neither waits for nor stops the launched
            // program.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // 開けないことは、動画を変えた者の関心ではないので握りつぶす。
        }
    }

    private async void DeviceClick(object? sender, RoutedEventArgs e)
    {
        // The dialog is modal to this window, and the await returns once it is closed.
        var window = new DeviceWindow(new DeviceViewModel(_vm.FinishedOutputs));
        await window.ShowDialog(this);
    }
}
