/*
 * Modal sign-in dialog; the owner reads its Skipped, Account and Token properties after ShowDialog
 * returns. Sign-in runs from the button or from Enter in the password box. It checks for empty
 * fields, calls the account service and saves the email and token for the next start, and setting
 * DialogResult closes the window. The Create an account link opens the register page.
 */
using System;
using System.Windows;
using ConverterWin3.Models;
using ConverterWin3.Services;

namespace ConverterWin3.Views;

public partial class LoginWindow : Window
{
    public bool Skipped { get; private set; }
    public AccountInfo? Account { get; private set; }
    public string? Token { get; private set; }

    /// <summary>
    /// The email passed in is the one saved by the last successful sign-in, if there is one.
    /// </summary>
    public LoginWindow(string? email = null)
    {
        InitializeComponent();
        if (!string.IsNullOrEmpty(email))
            EmailBox.Text = email;
        EmailBox.Focus();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e) => await DoSignInAsync();

    private async void Password_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
            await DoSignInAsync();
    }

    private async System.Threading.Tasks.Task DoSignInAsync()
    {
        StatusText.Text = "";
        var email = EmailBox.Text?.Trim();
        if (string.IsNullOrEmpty(email)) { StatusText.Text = "Enter your email"; EmailBox.Focus(); return; }
        var pw = PasswordBox.Password;
        if (string.IsNullOrEmpty(pw)) { StatusText.Text = "Enter your password"; PasswordBox.Focus(); return; }

        var auth = new AuthService(AppSettings.Load().AccountServiceUrl);
        try
        {
            StatusText.Text = "Signing in...";
            var account = await auth.LoginAsync(email, pw);
            Account = account;
            Token = auth.Token;
            // Save credentials for auto-login next time
            var settings = AppSettings.Load();
            settings.Email = email;
            settings.Token = auth.Token;
            settings.SkipAuth = false;
            settings.Save();
            // Reached only when LoginAsync returns without throwing. On failure the dialog stays
            // open and shows the server's message, a generic HTTP message or the network error.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
    }

    private void Register_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // UseShellExecute lets the shell open the URL in the default browser rather than treating
        // it as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://accounts.example/Identity/Account/Register",
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Closes with a true result but leaves Account and Token null, which the owner shows as guest.
    /// </summary>
    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        Skipped = true;
        DialogResult = true;
    }
}
