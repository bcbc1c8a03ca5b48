using System.Text.Json;
using ConverterWin3.Models;
using ConverterWin3.Services;
using ConverterWin3.ViewModels;

namespace ConverterWin3.Tests;

public class AccountTests : TestBase
{
    private const string Email = "demo@example.com";
    private const string Password = "demo-password";

    [Fact]
    public async Task Sign_in_saves_the_token_that_the_next_start_signs_in_with()
    {
        using var service = await StartStubAsync("AccountService", "server.js");
        var settings = AppSettings.Load();
        settings.AccountServiceUrl = $"http://127.0.0.1:{service.Port}";
        settings.Save();

        // Sign-in, as LoginWindow does it.
        var auth = new AuthService(AppSettings.Load().AccountServiceUrl);
        var account = await auth.LoginAsync(Email, Password);
        settings = AppSettings.Load();
        settings.Email = Email;
        settings.Token = auth.Token;
        settings.Save();
        var wrong = await Assert.ThrowsAsync<Exception>(() => new AuthService(settings.AccountServiceUrl).LoginAsync(Email, "nope"));
        Assert.Equal("Invalid email or password.", wrong.Message);

        // Start, as MainWindow_Loaded does it.
        var vm = new MainViewModel();
        vm.LoadSavedSettings();
        var saved = AppSettings.Load();
        var restored = await new AuthService(saved.AccountServiceUrl).GetAccountAsync(saved.Token!);
        vm.SetAccount(restored, saved.Token);

        Assert.Equal(Email, account!.Email);
        Assert.Equal((Email, "Free", "5 files"), (vm.AccountDisplay, vm.PlanDisplay, vm.LimitsDisplay));
        Assert.True(vm.IsLoggedIn);
        Assert.Equal((5, 1_048_576, 204_800), (restored!.MaxFiles, restored.MaxUploadBytes, restored.MaxFileSizeBytes));
        Assert.Null(await new AuthService(saved.AccountServiceUrl).GetAccountAsync("not-issued"));

        // Sign out.
        AppSettings.Load().ClearCredentials();
        vm.SetAccount(null, null);
        Assert.Null(AppSettings.Load().Token ?? AppSettings.Load().Email);
        Assert.Equal(settings.AccountServiceUrl, AppSettings.Load().AccountServiceUrl);
        Assert.Equal("Guest", vm.AccountDisplay);
    }

    [Fact]
    public void Status_bar_shows_guest_free_limited_and_unlimited_accounts()
    {
        var vm = new MainViewModel();

        vm.SetAccount(null, null);
        Assert.Equal((false, "Guest", "Free", "5 files"), (vm.IsLoggedIn, vm.AccountDisplay, vm.PlanDisplay, vm.LimitsDisplay));

        vm.SetAccount(new AccountInfo(), null);
        Assert.Equal((false, null, "Free", "0 files"), (vm.IsLoggedIn, vm.AccountDisplay, vm.PlanDisplay, vm.LimitsDisplay));

        var pro = JsonSerializer.Deserialize<AccountInfo>(
            """{"email":"a@b.c","plan":{"name":"pro"},"limits":{"files_per_conversion":-1}}""")!;
        vm.SetAccount(pro, "token");
        Assert.Equal((true, "a@b.c", "pro", "Unlimited"), (vm.IsLoggedIn, vm.AccountDisplay, vm.PlanDisplay, vm.LimitsDisplay));
    }

    [Fact]
    public void Options_are_saved_beside_the_sign_in_and_restored_at_start()
    {
        var settings = AppSettings.Load();
        settings.Email = Email;
        settings.Token = "saved-token";
        settings.Save();

        var vm = new MainViewModel { OutputDirectory = "/out", ModuleSystem = true, StrictMode = true, GenerateTsConfig = true };
        vm.SaveSettings();

        var next = new MainViewModel();
        next.LoadSavedSettings();
        Assert.Equal(("/out", true, true, true, false), (next.OutputDirectory, next.ModuleSystem, next.StrictMode, next.GenerateTsConfig, next.HandleJsx));
        Assert.Equal(("saved-token", Email), (AppSettings.Load().Token, AppSettings.Load().Email));
    }
}
