/*
 * Code-behind for a window that hands its button clicks to a DeviceViewModel, which also serves as
 * the window's data context. The folder-browse handler is the only one with its own logic: it
 * turns a picked folder into a local path and stores it on the view model as the target.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using VkConverter.ViewModels;

namespace VkConverter;

public partial class DeviceWindow : Window
{
    private readonly DeviceViewModel _vm;

    /// <summary>
    /// The parameterless constructor chains to the main one with an empty string array and null.
    /// </summary>
    public DeviceWindow() : this(new DeviceViewModel(Array.Empty<string>(), null)) { }

    public DeviceWindow(DeviceViewModel vm)
    {
        InitializeComponent();
        // The bindings and the click handlers share one view model instance.
        DataContext = _vm = vm;
    }

    private void RefreshClick(object? sender, RoutedEventArgs e) => _vm.RefreshDrives();

    private async void BrowseClick(object? sender, RoutedEventArgs e)
    {
        var picked = await StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "microSD の直下を選ぶ" });
        if (picked.Count > 0)
        {
            // TryGetLocalPath gives null for storage with no local path, and then nothing changes.
            var path = picked[0].TryGetLocalPath();
            if (path != null)
            {
                // The drive selection is cleared before the picked folder becomes the target path.
                _vm.SelectedDrive = null;
                _vm.TargetPath = path;
            }
        }
    }

    private async void CopyClick(object? sender, RoutedEventArgs e)
    {
        await _vm.CopyAsync();
    }

    private void SaveConfigClick(object? sender, RoutedEventArgs e) => _vm.SaveConfig();
    private void ReloadConfigClick(object? sender, RoutedEventArgs e) => _vm.LoadConfig();
    private void ResetConfigClick(object? sender, RoutedEventArgs e) => _vm.ResetConfig();
    private void SaveAsDefaultClick(object? sender, RoutedEventArgs e) => _vm.SaveAsDefault();
    private void RestoreFactoryDefaultClick(object? sender, RoutedEventArgs e) => _vm.RestoreFactoryDefault();
}
