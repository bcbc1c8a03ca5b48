/*
 * Code-behind for the main window that handles the parts needing a dialog, the shell or
 * drag-and-drop, and passes the chosen paths and account data to the view model that the XAML
 * creates as the DataContext. On load it restores saved options, then tries the stored token
 * against the account service. If there is no token, or the token is rejected, it opens the
 * sign-in dialog instead. File picks, folder picks and drops all end in AddFilesCommand or
 * AddFolderCommand, and the output folder is written straight to OutputDirectory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ConverterWin3.Models;
using ConverterWin3.Services;
using ConverterWin3.ViewModels;
using ConverterWin3.Views;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace ConverterWin3
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Works only once the XAML has built the DataContext; the cast fails if the DataContext is
        /// ever set to another type.
        /// </summary>
        private ViewModels.MainViewModel ViewModel => (ViewModels.MainViewModel)DataContext;

        public MainWindow()
        {
            InitializeComponent();
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// This is async void because it is an event handler, so the window is already visible
        /// while the account request is awaited. GetAccountAsync returns null for any non-success
        /// status, and that leads to the sign-in dialog just as a missing token does.
        /// So does a network error or a time-out.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.LoadSavedSettings();
            var settings = AppSettings.Load();

            if (!string.IsNullOrEmpty(settings.Token))
            {
                var auth = new AuthService(settings.AccountServiceUrl);
                try
                {
                    var account = await auth.GetAccountAsync(settings.Token);
                    if (account != null)
                    {
                        ViewModel.SetAccount(account, settings.Token);
                        return;
                    }
                }
                catch (Exception)
                {
                    // The service can't be reached or didn't answer in time: sign in by hand.
                }
            }
            ShowLogin();
        }

        /// <summary>
        /// There are three outcomes. Skipped passes a null account, so the status bar shows Guest
        /// and 5 files. A real sign-in passes the account and token. Closing the dialog passes an
        /// empty AccountInfo whose Plan is not null, so the status bar shows no account name, the
        /// Free plan label and 0 files.
        /// An account that is signed in already stays when the dialog is closed.
        /// </summary>
        private void ShowLogin()
        {
            var login = new LoginWindow(AppSettings.Load().Email) { Owner = this };
            if (login.ShowDialog() == true)
            {
                if (login.Skipped)
                {
                    ViewModel.SetAccount(login.Account, null);
                    return;
                }
                ViewModel.SetAccount(login.Account, login.Token);
            }
            else if (!ViewModel.IsLoggedIn)
            {
                ViewModel.SetAccount(new AccountInfo(), null);
            }
        }

        private void SignIn_Click(object sender, RoutedEventArgs e) => ShowLogin();

        /// <summary>
        /// Clears the stored token, email and skip flag on disk before switching the display to
        /// guest, so the next launch shows the sign-in dialog again.
        /// </summary>
        private void SignOut_Click(object sender, RoutedEventArgs e)
        {
            AppSettings.Load().ClearCredentials();
            ViewModel.SetAccount(null, null);
            ViewModel.StatusMessage = "Signed out. Using Free tier limits.";
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "JavaScript Files|*.js;*.jsx;*.mjs;*.cjs|All Files|*.*",
                Multiselect = true,
                Title = "Select JavaScript Files"
            };

            if (dialog.ShowDialog() == true)
            {
                // The All Files filter can pass non-JavaScript files here; AddFiles logs them as
                // skipped and does not add them.
                ViewModel.AddFilesCommand.Execute(dialog.FileNames);
            }
        }

        private void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Select folder containing JavaScript files",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                ViewModel.AddFolderCommand.Execute(dialog.SelectedPath);
            }
        }

        private void BrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new WinForms.FolderBrowserDialog
            {
                Description = "Select output directory for converted files",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                ViewModel.OutputDirectory = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Does nothing when no output folder is set, even though conversions then write to a
        /// converted folder under the temp path.
        /// </summary>
        private void OpenOutputFolder_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(ViewModel.OutputDirectory) && Directory.Exists(ViewModel.OutputDirectory))
            {
                Process.Start("explorer.exe", ViewModel.OutputDirectory);
            }
        }

        private void FileList_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var items = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Uses the same extensions the view model and the scanner accept; other dropped
                // files are ignored here without a log line.
                var jsExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    ".js", ".jsx", ".mjs", ".cjs"
                };

                var filesToAdd = new List<string>();
                foreach (var item in items)
                {
                    // Each dropped folder gets its own recursive scan, while plain files are
                    // collected into a single AddFiles call.
                    if (Directory.Exists(item))
                    {
                        ViewModel.AddFolderCommand.Execute(item);
                    }
                    else if (File.Exists(item))
                    {
                        var ext = Path.GetExtension(item);
                        if (jsExtensions.Contains(ext))
                        {
                            filesToAdd.Add(item);
                        }
                    }
                }

                if (filesToAdd.Count > 0)
                {
                    ViewModel.AddFilesCommand.Execute(filesToAdd.ToArray());
                }
            }
        }

        /// <summary>
        /// Offers a copy effect only when the drag carries file paths; any other data is refused.
        /// </summary>
        private void FileList_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
    }
}
