/*
 * Window code-behind that shows the view model passed in and turns each button click into one
 * awaited call on it. Adding a folder first asks for it with a folder dialog; removing one uses
 * the root list's selection.
 */
using System.Windows;
using Microsoft.Win32;
using ObmeVan.Win.ViewModels;

namespace ObmeVan.Win;

public partial class MainWindow : Window
{
    private readonly MainViewModel model;

    public MainWindow (MainViewModel model)
    {
        InitializeComponent();
        this.model = model;
        // The same instance serves as DataContext and as the field the handlers call, so bindings
        // show what the handlers change.
        DataContext = model;
    }

    private async void AddFolder_Click (object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Add Package Folder - " + MainViewModel.LicenceNote };
        // ShowDialog gives a nullable bool; only true, a chosen folder, adds a root, so cancelling
        // does nothing.
        if (dialog.ShowDialog(this) == true)
        {
            await model.AddRootAsync(dialog.FolderName);
        }
    }

    private async void RemoveFolder_Click (object sender, RoutedEventArgs e)
    {
        // With nothing selected SelectedItem is not a string, so the click does nothing.
        if (RootList.SelectedItem is string folder)
        {
            await model.RemoveRootAsync(folder);
        }
    }

    private async void Refresh_Click (object sender, RoutedEventArgs e)
    {
        await model.RefreshAsync();
    }

    private async void OpenSamples_Click (object sender, RoutedEventArgs e)
    {
        await model.OpenSamplesAsync();
    }

    private async void Find_Click (object sender, RoutedEventArgs e)
    {
        await model.FindHooksAsync();
    }
}
