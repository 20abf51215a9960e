/*
 * Shows one fileset's entries with a diagnostics panel, an update banner and a maintenance
 * indicator, each given its own binding context while the page binds to FilesetViewModel.
 * Configure hands the fileset and back callback to the view model. Each time the page appears it
 * subscribes to maintenance property changes and the activity's CloseBlocked event, starts
 * maintenance polling on the page dispatcher, syncs the maintenance state and loads the view
 * model. Disappearing removes both handlers, so each visit adds and removes them once.
 */
using Mivatix.DESC.Client.Proxies.Upload;
using Mivatix.DESC.Client.Services;
using Microsoft.Extensions.Logging;

namespace Mivatix.DESC.Client;

public partial class FilesetPage : ContentPage
{
    private readonly FilesetViewModel _vm;
    private readonly MaintenanceIndicatorViewModel _maintenanceVm;
    private readonly UploadActivity _activity;

    public FilesetPage(
        FilesetViewModel vm,
        DiagnosticsPanelViewModel panelVm,
        UpdateBannerViewModel updateVm,
        MaintenanceIndicatorViewModel maintenanceVm,
        UploadActivity activity)
    {
        InitializeComponent();
        // Rows are built in code, and each row's bindings resolve against its own FilesetEntryRow
        // item.
        EntryList.ItemTemplate = CreateEntryTemplate();
        BindingContext = vm;
        _vm = vm;
        _maintenanceVm = maintenanceVm;
        _activity = activity;
        DiagPanel.BindingContext = panelVm;
        UpdateBanner.BindingContext = updateVm;
        MaintenanceIndicator.BindingContext = maintenanceVm;

        var recognizer = new TapGestureRecognizer();
        // Tapping the trigger only opens the panel; the panel's own view model does the rest.
        recognizer.Tapped += (_, _) => panelVm.Open();
        DiagTriggerButton.GestureRecognizers.Add(recognizer);
    }

    public void Configure(Fileset fileset, Action<bool> onBack)
    {
        _vm.Configure(fileset, onBack);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _maintenanceVm.PropertyChanged += OnMaintenancePropertyChanged;
        _maintenanceVm.Start(Dispatcher);
        _activity.CloseBlocked += OnCloseBlocked;
        // Called once here because the handler below only forwards later changes, so a state set
        // before subscribing would otherwise never reach the view model.
        _vm.OnMaintenanceChanged();
        // Awaited after both subscriptions, so maintenance changes and blocked closes that arrive
        // during loading are already handled.
        await _vm.LoadAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Stop polling only when we're really leaving the authenticated area.
        // If we're simply navigating away to a child page, MainPage will still
        // be on the stack and the indicator should keep updating when the
        // user comes back.
        var rootPage = Application.Current?.Windows.FirstOrDefault()?.Page;
        if (rootPage is not MainPage && rootPage is not FilesetPage)
            _maintenanceVm.Stop();
        // Removed on every disappearance, even when polling keeps running, because OnAppearing
        // subscribes again on return; otherwise each return would add another handler and
        // OnMaintenanceChanged would run once per extra handler.
        _maintenanceVm.PropertyChanged -= OnMaintenancePropertyChanged;
        _activity.CloseBlocked -= OnCloseBlocked;
    }

    private void OnCloseBlocked(object? sender, EventArgs e)
    {
        _vm.OnCloseBlocked();
    }

    private void OnMaintenancePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two properties are forwarded, and changes to any other indicator property are
        // ignored.
        if (e.PropertyName is nameof(MaintenanceIndicatorViewModel.IsInProgress)
            or nameof(MaintenanceIndicatorViewModel.LockoutMessage))
        {
            _vm.OnMaintenanceChanged();
        }
    }

    // Row layout for a single file entry in the fileset list.
    internal static DataTemplate CreateEntryTemplate() => new(CreateEntryRow);

    /// <summary>
    /// Columns from left to right are icon 28, name (star, takes the remaining width), size 90,
    /// modified 130 and menu button 36. For a long name, middle truncation keeps both its start and
    /// its end visible.
    /// </summary>
    private static Grid CreateEntryRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(28)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(90)),
                new ColumnDefinition(new GridLength(130)),
                new ColumnDefinition(new GridLength(36))),
            Padding = new Thickness(10, 4),
            ColumnSpacing = 6,
        };

        var icon = new Label { VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(icon, 0);
        icon.SetBinding(Label.TextProperty, nameof(FilesetEntryRow.Icon));
        row.Children.Add(icon);

        var name = new Label
        {
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.MiddleTruncation,
        };
        Grid.SetColumn(name, 1);
        name.SetBinding(Label.TextProperty, nameof(FilesetEntryRow.Name));
        row.Children.Add(name);

        var size = new Label
        {
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(size, 2);
        size.SetBinding(Label.TextProperty, nameof(FilesetEntryRow.SizeText));
        // When the resource is missing or is not a Color, the label keeps its default color.
        if (FindResource("Gray500") is Color sizeColor)
            size.TextColor = sizeColor;
        row.Children.Add(size);

        var modified = new Label
        {
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(modified, 3);
        modified.SetBinding(Label.TextProperty, nameof(FilesetEntryRow.ModifiedText));
        if (FindResource("Gray500") is Color modifiedColor)
            modified.TextColor = modifiedColor;
        row.Children.Add(modified);

        var menu = new Button
        {
            Text = "\uE712",
            Padding = new Thickness(0),
        };
        Grid.SetColumn(menu, 4);
        if (FindResource("IconButton") is Style iconButtonStyle)
            menu.Style = iconButtonStyle;
        ToolTipProperties.SetText(menu, "More actions");
        SemanticProperties.SetDescription(menu, "More actions");
        menu.SetBinding(Button.CommandProperty, nameof(FilesetEntryRow.MenuCommand));
        // "." binds the parameter to the row item itself, so MenuCommand receives the
        // FilesetEntryRow it belongs to.
        menu.SetBinding(Button.CommandParameterProperty, ".");
        row.Children.Add(menu);

        return row;
    }

    private static object? FindResource(string key)
    {
        // With no current application, the null-conditional gives null, which does not equal true,
        // so the result is null just as for a missing key.
        return Application.Current?.Resources.TryGetValue(key, out var value) == true ? value : null;
    }
}
