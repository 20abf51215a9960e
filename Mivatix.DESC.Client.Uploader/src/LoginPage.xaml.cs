/*
 * Login screen bound to LoginViewModel, with the diagnostics panel and update banner attached.
 * Tapping the diagnostics trigger opens the panel, and tapping the reset link runs the panel's
 * ResetCommand with a null parameter.
 */
using Microsoft.Extensions.Logging;

namespace Mivatix.DESC.Client;

public partial class LoginPage : ContentPage
{
    private readonly LoginViewModel _vm;
    private readonly ILogger _logger;

    public LoginPage(LoginViewModel vm, DiagnosticsPanelViewModel panelVm, UpdateBannerViewModel updateVm, ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger(GetType());
        InitializeComponent();
        BindingContext = vm;
        _vm = vm;
        DiagPanel.BindingContext = panelVm;
        UpdateBanner.BindingContext = updateVm;

        var recognizer = new TapGestureRecognizer();
        recognizer.Tapped += (_, _) => panelVm.Open();
        DiagTriggerButton.GestureRecognizers.Add(recognizer);

        var resetRecognizer = new TapGestureRecognizer();
        resetRecognizer.Tapped += (_, _) => panelVm.ResetCommand.Execute(null);
        ResetLinkSpan.GestureRecognizers.Add(resetRecognizer);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, not only the first, so a silent sign-in is tried again each
        // time the page returns.
        await _vm.TrySilentSignInAsync();
    }
}
