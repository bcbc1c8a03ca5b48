/*
 * Collects credentials, signs in through AuthService, and puts the outcome in Account, Token and
 * Skipped for the caller to read once the dialog closes with a true result. Both a successful
 * login and a skip set DialogResult true, so Skipped tells them apart. A skip leaves Token null
 * and uses a Free account built locally. A failed login keeps the window open and shows the error.
 */
using System.Windows;
using System.Windows.Input;
using ConverterWin3.Models;
using ConverterWin3.Services;

namespace ConverterWin3.Views;

public partial class LoginWindow : Window
{
    private readonly AuthService _authService = new();

    public AccountInfo? Account { get; private set; }
    public string? Token { get; private set; }
    public bool Skipped { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Fills in the email box only for a non-empty address.
    /// </summary>
    public LoginWindow(string? savedEmail) : this()
    {
        if (!string.IsNullOrEmpty(savedEmail))
        {
            EmailBox.Text = savedEmail;
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowError("Please enter your email and password.");
            return;
        }

        // Disables the button before awaiting, so another click or Enter (the button is IsDefault)
        // cannot start a second login.
        SetLoading(true);
        ErrorText.Visibility = Visibility.Collapsed;

        var result = await _authService.LoginAsync(email, password);

        if (result.Success && result.Account != null)
        {
            Account = result.Account;
            Token = result.Token;
            DialogResult = true;
            Close();
        }
        else
        {
            // The button is re-enabled only here, because success closes the window.
            ShowError(result.Error ?? "Login failed. Please try again.");
            SetLoading(false);
        }
    }

    private void Register_Click(object sender, MouseButtonEventArgs e)
    {
        // UseShellExecute lets the shell open the URL in the default browser rather than treating
        // it as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "https://accounts.example/Identity/Account/Register",
            UseShellExecute = true
        });
    }

    private void Skip_Click(object sender, MouseButtonEventArgs e)
    {
        Skipped = true;
        // 1048576 is 1024×1024 and 204800 is 200×1024, so five full-size files (1024000 bytes)
        // still fit under the total.
        Account = new AccountInfo
        {
            Plan = "Free",
            MaxFiles = 5,
            MaxUploadBytes = 1048576,
            MaxFileSizeBytes = 204800,
        };
        DialogResult = true;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void SetLoading(bool loading)
    {
        LoginButton.IsEnabled = !loading;
        LoginButton.Content = loading ? "Signing in..." : "Sign In";
        LoadingText.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
    }
}
