/*
 * Builds the whole parameters screen in code: a grouped parameter table with a toolbar and status
 * bar on the left, and on the right a scrolling column of cards for editing the selected
 * parameter, feature flags, inverter protocol and cell balancing. Nearly everything is wired
 * through bindings to ParametersViewModel property and command names, resolved against
 * DataContext. The view itself only hands the view model its top level and a toast manager on
 * load, and keeps the row highlight in step with SelectedParameter. A "selected" class is set on
 * each row when the row is built, and reset on every "parameter-row" Border whenever
 * SelectedParameter changes. _subscribedVm records the single view model whose PropertyChanged is
 * hooked, so repeated load/unload cycles never stack handlers.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.VisualTree;
using BMS.Desktop.UI.Models;
using BMS.Desktop.UI.ViewModels;

namespace BMS.Desktop.UI.Views;

public partial class ParametersView : UserControl
{
    /// <summary>
    /// Static immutable brushes are shared by every control this view builds. The values are ARGB,
    /// so the leading 00 of TransparentWhiteBrush makes it fully transparent.
    /// </summary>
    private static readonly IBrush WhiteBrush = new ImmutableSolidColorBrush(0xFFFFFFFF);
    private static readonly IBrush BlackBrush = new ImmutableSolidColorBrush(0xFF000000);
    private static readonly IBrush TransparentWhiteBrush = new ImmutableSolidColorBrush(0x00FFFFFF);
    private static readonly IBrush PageBackgroundBrush = new ImmutableSolidColorBrush(0xFFF5F5F5);
    private static readonly IBrush BorderLightBrush = new ImmutableSolidColorBrush(0xFFE0E0E0);
    private static readonly IBrush HeaderBackgroundBrush = new ImmutableSolidColorBrush(0xFFF9FAFB);
    private static readonly IBrush SelectedRowBrush = new ImmutableSolidColorBrush(0xFFEFF6FF);
    private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(0xFF3370FF);
    private static readonly IBrush AccentHoverBrush = new ImmutableSolidColorBrush(0xFF2563EB);
    private static readonly IBrush ButtonBorderBrush = new ImmutableSolidColorBrush(0xFFD3D3D3);
    private static readonly IBrush DangerBrush = new ImmutableSolidColorBrush(0xFFCC0000);
    private static readonly IBrush DangerHoverBrush = new ImmutableSolidColorBrush(0xFFFFF5F5);
    private static readonly IBrush LabelBrush = new ImmutableSolidColorBrush(0xFF374151);
    private static readonly IBrush SuccessBrush = new ImmutableSolidColorBrush(0xFF16A34A);
    private static readonly IBrush ErrorBrush = new ImmutableSolidColorBrush(0xFFDC2626);
    private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(0xFF6B7280);
    private static readonly IBrush IconBrush = new ImmutableSolidColorBrush(0xFF3B82F6);
    private static readonly IBrush TitleBrush = new ImmutableSolidColorBrush(0xFF1F2937);
    private static readonly IBrush SecondaryTextBrush = new ImmutableSolidColorBrush(0xFF666666);
    private static readonly IBrush ValidationBrush = new ImmutableSolidColorBrush(0xFFEF4444);

    /// <summary>
    /// A comma-separated list of two shadows, parsed by BoxShadows.Parse for every card.
    /// </summary>
    private const string CardShadow = "0 1 3 0 #00000010, 0 1 2 0 #0000000F";

    /// <summary>
    /// Created on the first load that finds a top level and reused on later loads, so one manager
    /// serves this view.
    /// </summary>
    private WindowNotificationManager? _notificationManager;
    /// <summary>
    /// The view model currently holding OnViewModelPropertyChanged; null while unsubscribed.
    /// </summary>
    private ParametersViewModel? _subscribedVm;

    public ParametersView()
    {
        // The visual tree is built here, before Loaded can fire, so OnLoaded and
        // UpdateSelectedRows can search it.
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Gives the view model the window its dialogs open over and the toasts it shows, and follows
    /// its selection to mark the selected row.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // With any other DataContext, nothing is wired and rows keep whatever highlight they were
        // built with.
        if (DataContext is not ParametersViewModel vm) return;

        var topLevel = TopLevel.GetTopLevel(this);
        // Passed even when null, which happens when the view is not attached to a top level.
        vm.SetTopLevel(topLevel);
        if (topLevel is not null)
        {
            _notificationManager ??= new WindowNotificationManager(topLevel) { Position = NotificationPosition.TopRight, MaxItems = 3 };
            vm.SetNotificationManager(_notificationManager);
        }

        // Reloading with the same view model keeps the existing subscription. A different one
        // first detaches the old handler so the old view model stops driving this view.
        if (!ReferenceEquals(_subscribedVm, vm))
        {
            if (_subscribedVm is not null)
                _subscribedVm.PropertyChanged -= OnViewModelPropertyChanged;
            _subscribedVm = vm;
            _subscribedVm.PropertyChanged += OnViewModelPropertyChanged;
        }
        // Catches selection changes made while the view was unloaded and unsubscribed.
        UpdateSelectedRows();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (_subscribedVm is not null)
        {
            // Detaching lets the view model outlive the view without calling back into it;
            // clearing the field makes the next load subscribe again.
            _subscribedVm.PropertyChanged -= OnViewModelPropertyChanged;
            _subscribedVm = null;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every other property change is ignored; the rest of the view updates through bindings.
        if (e.PropertyName == nameof(ParametersViewModel.SelectedParameter))
            UpdateSelectedRows();
    }

    private void UpdateSelectedRows()
    {
        var selected = (DataContext as ParametersViewModel)?.SelectedParameter;
        // Walks the entire visual tree on each change, so the cost grows with the number of
        // realized rows. Classes.Set adds or removes the class, so a null selection clears every
        // row.
        foreach (var row in this.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("parameter-row")))
            row.Classes.Set("selected", selected != null && ReferenceEquals(row.DataContext, selected));
    }

    /// <summary>
    /// Builds the tree under a local name scope; only RootGrid and ParameterScrollViewer are
    /// registered, and the scope is attached and completed last. Disabled rows get an arrow cursor
    /// and keep a white hover background. The table's ItemsControl width is bound to the scroll
    /// viewer's width so rows stretch without horizontal scrolling. Of the three status texts, the
    /// one whose flag is true shows. The OFF radio binds BalancingEnabled through the inverse
    /// converter. The CAN radio carries Tag "0" for OnInterfaceRadioButtonChecked.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Background = PageBackgroundBrush;

        var inverseBooleanConverter = CreateInverseBooleanConverter();
        Resources.Add("InverseBooleanConverter", inverseBooleanConverter);

        Styles.Add(new Style(x => x.OfType<Expander>())
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.BackgroundProperty, TransparentWhiteBrush),
                new Setter(TemplatedControl.BorderBrushProperty, BorderLightBrush),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0))
            }
        });
        Styles.Add(new Style(x => x.OfType<Expander>().Template().OfType<ToggleButton>().Name("PART_toggle"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.BackgroundProperty, HeaderBackgroundBrush),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8))
            }
        });
        Styles.Add(new Style(x => x.OfType<Expander>().Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentPresenter.PaddingProperty, new Thickness(0))
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("parameter-row"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("parameter-row").Class("selected"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, SelectedRowBrush)
            }
        });
        Styles.Add(new Style(x => x.OfType<Expander>().Class("disabled-group"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.55)
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("parameter-row").Class(":disabled"))
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("parameter-row").Class(":disabled").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, WhiteBrush)
            }
        });

        var rootGrid = new Grid
        {
            Name = "RootGrid",
            RowDefinitions = new RowDefinitions("*"),
            ColumnDefinitions = new ColumnDefinitions("*,420"),
            Margin = new Thickness(20),
            VerticalAlignment = VerticalAlignment.Top
        };
        nameScope.Register("RootGrid", rootGrid);
        rootGrid.Bind(Layoutable.MaxHeightProperty, CreateWindowHeightBinding());
        Content = rootGrid;

        // Parameter list
        var parametersColumn = new Grid { VerticalAlignment = VerticalAlignment.Stretch };
        Grid.SetRow(parametersColumn, 0);
        Grid.SetColumn(parametersColumn, 0);
        rootGrid.Children.Add(parametersColumn);

        var parametersCard = CreateCard();
        parametersCard.Margin = new Thickness(0, 0, 20, 0);
        parametersCard.Bind(Layoutable.MaxHeightProperty, CreateWindowHeightBinding());
        parametersColumn.Children.Add(parametersCard);

        var parametersLayout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        parametersCard.Child = parametersLayout;

        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(headerGrid, 0);
        parametersLayout.Children.Add(headerGrid);

        var titleText = new TextBlock
        {
            Text = "Parameters",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleText, 0);
        headerGrid.Children.Add(titleText);

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(toolbar, 1);
        headerGrid.Children.Add(toolbar);

        var readButton = CreatePrimaryButton("Read", "ReadCommand");
        ToolTip.SetTip(readButton, "Read parameters from BMS");
        readButton.Styles.Add(CreatePointerOverStyle(AccentHoverBrush));
        toolbar.Children.Add(readButton);

        var writeButton = CreateSecondaryButton("Write", "WriteCommand");
        ToolTip.SetTip(writeButton, "Write changed parameters to BMS");
        writeButton.Styles.Add(CreatePointerOverPresenterStyle(PageBackgroundBrush));
        writeButton.Styles.Add(CreateDisabledStyle());
        toolbar.Children.Add(writeButton);

        var restoreDefaultsButton = new Button
        {
            Content = "Restore Defaults",
            Background = WhiteBrush,
            Foreground = DangerBrush,
            BorderBrush = DangerBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
            FontWeight = FontWeight.SemiBold
        };
        restoreDefaultsButton.Bind(Button.CommandProperty, new Binding("RestoreDefaultsCommand"));
        ToolTip.SetTip(restoreDefaultsButton, "Restore all parameters to default values");
        restoreDefaultsButton.Styles.Add(CreatePointerOverStyle(DangerHoverBrush));
        toolbar.Children.Add(restoreDefaultsButton);

        toolbar.Children.Add(new Border
        {
            Width = 1,
            Background = BorderLightBrush,
            Margin = new Thickness(4, 0)
        });

        var searchBox = new TextBox
        {
            Watermark = "Find parameter...",
            Width = 160,
            VerticalAlignment = VerticalAlignment.Center
        };
        searchBox.Bind(TextBox.TextProperty, new Binding("FindText"));
        toolbar.Children.Add(searchBox);

        var findButton = CreateSecondaryButton("Find", "FindCommand");
        findButton.Styles.Add(CreatePointerOverStyle(PageBackgroundBrush));
        toolbar.Children.Add(findButton);

        var tableBorder = new Border
        {
            BorderBrush = BorderLightBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true
        };
        Grid.SetRow(tableBorder, 1);
        parametersLayout.Children.Add(tableBorder);

        var tableGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        tableBorder.Child = tableGrid;

        var columnHeaderBorder = new Border
        {
            Background = HeaderBackgroundBrush,
            Padding = new Thickness(12, 8),
            BorderBrush = BorderLightBrush,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        Grid.SetRow(columnHeaderBorder, 0);
        tableGrid.Children.Add(columnHeaderBorder);

        var columnHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("60,*,100,120") };
        columnHeaderBorder.Child = columnHeaderGrid;
        columnHeaderGrid.Children.Add(CreateColumnHeader("Index", 0));
        columnHeaderGrid.Children.Add(CreateColumnHeader("Name", 1));
        columnHeaderGrid.Children.Add(CreateColumnHeader("Unit", 2));
        var valueHeader = CreateColumnHeader("Value", 3);
        valueHeader.HorizontalAlignment = HorizontalAlignment.Right;
        columnHeaderGrid.Children.Add(valueHeader);

        var parameterScrollViewer = new ScrollViewer
        {
            Name = "ParameterScrollViewer",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        nameScope.Register("ParameterScrollViewer", parameterScrollViewer);
        Grid.SetRow(parameterScrollViewer, 1);
        tableGrid.Children.Add(parameterScrollViewer);

        var parameterGroupsControl = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsPanel = new FuncTemplate<Panel?>(CreateParameterGroupsPanel),
            ItemTemplate = new FuncDataTemplate<ParameterGroup>(CreateParameterGroupItem)
        };
        parameterGroupsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("ParameterGroups"));
        parameterGroupsControl.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width") { Source = parameterScrollViewer });
        parameterScrollViewer.Content = parameterGroupsControl;

        var statusBorder = new Border
        {
            Background = HeaderBackgroundBrush,
            BorderBrush = BorderLightBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            Margin = new Thickness(0, 12, 0, 0)
        };
        Grid.SetRow(statusBorder, 2);
        statusBorder.Bind(Visual.IsVisibleProperty, new Binding("HasStatusMessage"));
        parametersLayout.Children.Add(statusBorder);

        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        statusBorder.Child = statusGrid;

        var statusMessagePanel = new Panel();
        Grid.SetColumn(statusMessagePanel, 0);
        statusMessagePanel.Children.Add(CreateStatusText(SuccessBrush, "IsStatusSuccess"));
        statusMessagePanel.Children.Add(CreateStatusText(ErrorBrush, "IsStatusError"));
        statusMessagePanel.Children.Add(CreateStatusText(LabelBrush, "IsStatusNeutral"));
        statusGrid.Children.Add(statusMessagePanel);

        var statusTimeText = new TextBlock
        {
            FontSize = 11,
            Foreground = MutedBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        Grid.SetColumn(statusTimeText, 1);
        statusGrid.Children.Add(statusTimeText);

        // Side panel
        var sidePanelScrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(sidePanelScrollViewer, 0);
        Grid.SetColumn(sidePanelScrollViewer, 1);
        rootGrid.Children.Add(sidePanelScrollViewer);

        var sidePanel = new StackPanel { Spacing = 16 };
        sidePanelScrollViewer.Content = sidePanel;

        // Edit parameter
        var editCard = CreateCard();
        sidePanel.Children.Add(editCard);

        var editPanel = new StackPanel { Spacing = 12 };
        editCard.Child = editPanel;

        var editHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        editPanel.Children.Add(editHeaderGrid);

        var editIcon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z"),
            Fill = IconBrush,
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(editIcon, 0);
        editHeaderGrid.Children.Add(editIcon);

        var editTitle = CreateSectionTitle("Edit Parameter");
        editTitle.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(editTitle, 1);
        editHeaderGrid.Children.Add(editTitle);

        var selectedParameterBorder = new Border
        {
            Background = HeaderBackgroundBrush,
            BorderBrush = BorderLightBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12)
        };
        editPanel.Children.Add(selectedParameterBorder);

        var selectedParameterPanel = new StackPanel { Spacing = 4 };
        selectedParameterBorder.Child = selectedParameterPanel;

        var selectedNameText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = TitleBrush,
            TextWrapping = TextWrapping.Wrap
        };
        selectedNameText.Bind(TextBlock.TextProperty, new Binding("SelectedParameterInfo"));
        selectedParameterPanel.Children.Add(selectedNameText);

        var selectedDetailsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        selectedParameterPanel.Children.Add(selectedDetailsGrid);

        var selectedMinText = new TextBlock { FontSize = 11, Foreground = SecondaryTextBrush };
        Grid.SetColumn(selectedMinText, 0);
        selectedMinText.Bind(TextBlock.TextProperty, new Binding("SelectedParameterMin"));
        selectedDetailsGrid.Children.Add(selectedMinText);

        var selectedMaxText = new TextBlock { FontSize = 11, Foreground = SecondaryTextBrush };
        Grid.SetColumn(selectedMaxText, 1);
        selectedMaxText.Bind(TextBlock.TextProperty, new Binding("SelectedParameterMax"));
        selectedDetailsGrid.Children.Add(selectedMaxText);

        var editValueBox = new TextBox { Watermark = "Enter new value..." };
        editValueBox.Bind(TextBox.TextProperty, new Binding("EditValue"));
        editValueBox.Bind(InputElement.IsEnabledProperty, new Binding("CanEditSelectedParameter"));
        editPanel.Children.Add(editValueBox);

        var validationText = new TextBlock
        {
            FontSize = 11,
            Foreground = ValidationBrush,
            TextWrapping = TextWrapping.Wrap
        };
        validationText.Bind(TextBlock.TextProperty, new Binding("ValidationErrorMessage"));
        validationText.Bind(Visual.IsVisibleProperty, new Binding("HasValidationError"));
        editPanel.Children.Add(validationText);

        var editButtonsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        editPanel.Children.Add(editButtonsGrid);

        var applyButton = CreatePrimaryButton("Apply", "ApplyCommand");
        Grid.SetColumn(applyButton, 0);
        applyButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        applyButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        applyButton.Margin = new Thickness(0, 0, 4, 0);
        applyButton.Styles.Add(CreatePointerOverPresenterStyle(AccentHoverBrush));
        applyButton.Styles.Add(CreateDisabledStyle());
        editButtonsGrid.Children.Add(applyButton);

        var resetButton = CreateSecondaryButton("Reset", "ResetCommand");
        Grid.SetColumn(resetButton, 1);
        resetButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        resetButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        resetButton.Margin = new Thickness(4, 0, 0, 0);
        resetButton.Styles.Add(CreatePointerOverPresenterStyle(PageBackgroundBrush));
        resetButton.Styles.Add(CreateDisabledStyle());
        editButtonsGrid.Children.Add(resetButton);

        // Function control
        var functionCard = CreateCard();
        functionCard.Bind(Visual.IsVisibleProperty, new Binding("ShowFunctionControl"));
        sidePanel.Children.Add(functionCard);

        var functionPanel = new StackPanel { Spacing = 12 };
        functionCard.Child = functionPanel;

        functionPanel.Children.Add(CreateSectionTitle("Function Control"));
        functionPanel.Children.Add(new TextBlock
        {
            Text = "Configure which BMS features are enabled. Changes apply when you click Write.",
            FontSize = 11,
            Foreground = MutedBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        });

        var functionGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        functionPanel.Children.Add(functionGrid);

        functionGrid.Children.Add(CreateFeatureCheckBox("Heating Enable", "HeatingEnable", 0, 0,
            new Thickness(0, 0, 8, 8), "Enable/disable heating control (bit 0)"));
        functionGrid.Children.Add(CreateFeatureCheckBox("Current Limit", "CurrentLimit", 0, 1,
            new Thickness(8, 0, 0, 8), "Enable/disable current limiting (bit 1)"));
        functionGrid.Children.Add(CreateFeatureCheckBox("Anti Thief", "AntiThief", 1, 0,
            new Thickness(0, 0, 8, 8), "Enable/disable anti-theft protection (bit 2)"));
        functionGrid.Children.Add(CreateFeatureCheckBox("Cooling Enable", "CoolingEnable", 1, 1,
            new Thickness(8, 0, 0, 8), "Enable/disable cooling control (bit 3)"));
        functionGrid.Children.Add(CreateFeatureCheckBox("Buzzer", "Buzzer", 2, 0,
            new Thickness(0, 0, 8, 0), "Enable/disable buzzer alerts (bit 4)"));

        // Inverter protocol
        var protocolCard = CreateCard();
        sidePanel.Children.Add(protocolCard);

        var protocolPanel = new StackPanel { Spacing = 12 };
        protocolCard.Child = protocolPanel;

        protocolPanel.Children.Add(CreateSectionTitle("Inverter Protocol"));

        var interfacePanel = new StackPanel { Spacing = 8 };
        protocolPanel.Children.Add(interfacePanel);

        interfacePanel.Children.Add(new TextBlock
        {
            Text = "Interface",
            FontSize = 12,
            Foreground = SecondaryTextBrush,
            Margin = new Thickness(0, 0, 0, 4)
        });

        var interfaceOptions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        interfacePanel.Children.Add(interfaceOptions);

        var canInterfaceRadio = new RadioButton
        {
            Content = "CAN",
            GroupName = "Interface",
            Tag = "0"
        };
        canInterfaceRadio.Bind(ToggleButton.IsCheckedProperty, new Binding("IsCanInterface") { Mode = BindingMode.TwoWay });
        canInterfaceRadio.AddHandler(ToggleButton.CheckedEvent, OnInterfaceRadioButtonChecked,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        interfaceOptions.Children.Add(canInterfaceRadio);

        var protocolGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto"),
            ColumnDefinitions = new ColumnDefinitions("80,*,80,*")
        };
        protocolPanel.Children.Add(protocolGrid);

        var canLabel = new TextBlock
        {
            Text = "CAN",
            FontSize = 12,
            Foreground = SecondaryTextBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(canLabel, 0);
        Grid.SetColumn(canLabel, 0);
        protocolGrid.Children.Add(canLabel);

        var canProtocolCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetRow(canProtocolCombo, 0);
        Grid.SetColumn(canProtocolCombo, 1);
        canProtocolCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("CanProtocolOptions"));
        canProtocolCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedCanProtocol"));
        protocolGrid.Children.Add(canProtocolCombo);

        var versionLabel = new TextBlock
        {
            Text = "Version",
            FontSize = 12,
            Foreground = SecondaryTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0)
        };
        Grid.SetRow(versionLabel, 0);
        Grid.SetColumn(versionLabel, 2);
        protocolGrid.Children.Add(versionLabel);

        var versionCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetRow(versionCombo, 0);
        Grid.SetColumn(versionCombo, 3);
        versionCombo.Bind(ItemsControl.ItemsSourceProperty, new Binding("VersionOptions"));
        versionCombo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedCanVersion"));
        protocolGrid.Children.Add(versionCombo);

        protocolPanel.Children.Add(CreateReadWriteButtons("InverterReadCommand", "InverterWriteCommand"));

        // Balance control
        var balanceCard = CreateCard();
        sidePanel.Children.Add(balanceCard);

        var balancePanel = new StackPanel { Spacing = 12 };
        balanceCard.Child = balancePanel;

        balancePanel.Children.Add(CreateSectionTitle("Balance Control"));

        var balancingPanel = new StackPanel { Spacing = 8 };
        balancePanel.Children.Add(balancingPanel);

        balancingPanel.Children.Add(new TextBlock
        {
            Text = "Cell Balancing",
            FontSize = 12,
            Foreground = SecondaryTextBrush,
            Margin = new Thickness(0, 0, 0, 4)
        });

        var balancingOptions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        balancingPanel.Children.Add(balancingOptions);

        var balancingOffRadio = new RadioButton { Content = "OFF", GroupName = "Balancing" };
        balancingOffRadio.Bind(ToggleButton.IsCheckedProperty, new Binding("BalancingEnabled")
        {
            Converter = inverseBooleanConverter,
            Mode = BindingMode.TwoWay
        });
        balancingOptions.Children.Add(balancingOffRadio);

        var balancingOnRadio = new RadioButton { Content = "ON", GroupName = "Balancing" };
        balancingOnRadio.Bind(ToggleButton.IsCheckedProperty, new Binding("BalancingEnabled") { Mode = BindingMode.TwoWay });
        balancingOptions.Children.Add(balancingOnRadio);

        balancePanel.Children.Add(CreateReadWriteButtons("BalanceReadCommand", "BalanceWriteCommand"));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static Binding CreateWindowHeightBinding()
    {
        // Caps a height at the nearest ancestor Window's height; a new Binding is returned on each
        // call because each target gets its own.
        return new Binding("Bounds.Height")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        };
    }

    private static Border CreateCard()
    {
        var card = new Border
        {
            Background = WhiteBrush,
            BorderBrush = BorderLightBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20),
            BoxShadow = BoxShadows.Parse(CardShadow)
        };
        // No style in this view targets the "card" class.
        card.Classes.Add("card");
        return card;
    }

    private static TextBlock CreateSectionTitle(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = TitleBrush
        };
    }

    private static TextBlock CreateColumnHeader(string text, int column)
    {
        var header = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = LabelBrush
        };
        Grid.SetColumn(header, column);
        return header;
    }

    /// <summary>
    /// All three status texts show the same StatusMessage; visibilityPath picks which color
    /// appears. If two flags were true at once, both texts would overlap in the Panel.
    /// </summary>
    private static TextBlock CreateStatusText(IBrush foreground, string visibilityPath)
    {
        var text = new TextBlock
        {
            FontSize = 12,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        text.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return text;
    }

    /// <summary>
    /// The tooltip names the bit each flag occupies, for example Buzzer is bit 4.
    /// </summary>
    private static CheckBox CreateFeatureCheckBox(string content, string isCheckedPath, int row, int column,
        Thickness margin, string tip)
    {
        var checkBox = new CheckBox
        {
            Content = content,
            FontSize = 12,
            Margin = margin
        };
        Grid.SetRow(checkBox, row);
        Grid.SetColumn(checkBox, column);
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath));
        ToolTip.SetTip(checkBox, tip);
        return checkBox;
    }

    private static Button CreatePrimaryButton(string content, string commandPath)
    {
        var button = new Button
        {
            Content = content,
            Background = AccentBrush,
            Foreground = WhiteBrush,
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
            FontWeight = FontWeight.SemiBold
        };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    private static Button CreateSecondaryButton(string content, string commandPath)
    {
        var button = new Button
        {
            Content = content,
            Background = WhiteBrush,
            Foreground = BlackBrush,
            BorderBrush = ButtonBorderBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
            FontWeight = FontWeight.SemiBold
        };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Read is secondary on the left and Write primary on the right. The 4-unit inner margins leave
    /// an 8-unit gap between them.
    /// </summary>
    private static Grid CreateReadWriteButtons(string readCommandPath, string writeCommandPath)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 8, 0, 0)
        };

        var readButton = CreateSecondaryButton("Read", readCommandPath);
        Grid.SetColumn(readButton, 0);
        readButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        readButton.Margin = new Thickness(0, 0, 4, 0);
        readButton.Styles.Add(CreatePointerOverPresenterStyle(PageBackgroundBrush));
        grid.Children.Add(readButton);

        var writeButton = CreatePrimaryButton("Write", writeCommandPath);
        Grid.SetColumn(writeButton, 1);
        writeButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        writeButton.Margin = new Thickness(4, 0, 0, 0);
        writeButton.Styles.Add(CreatePointerOverStyle(AccentHoverBrush));
        grid.Children.Add(writeButton);

        return grid;
    }

    private static Style CreatePointerOverStyle(IBrush background)
    {
        // Sets the Button's own Background while the pointer is over it.
        return new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, background)
            }
        };
    }

    private static Style CreatePointerOverPresenterStyle(IBrush background)
    {
        // Sets the background of the ContentPresenter inside the button's template instead of the
        // Button property.
        return new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, background)
            }
        };
    }

    private static Style CreateDisabledStyle()
    {
        // Halves opacity while the button is disabled, for example when its bound command cannot
        // execute.
        return new Style(x => x.OfType<Button>().Class(":disabled"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.5)
            }
        };
    }

    /// <summary>
    /// A plain StackPanel lays out every group in full, with no virtualization.
    /// </summary>
    private static Panel CreateParameterGroupsPanel() => new StackPanel();

    /// <summary>
    /// Negates in both directions. Checking OFF converts true back to false, so BalancingEnabled
    /// becomes false.
    /// </summary>
    private static IValueConverter CreateInverseBooleanConverter() => new FuncValueConverter<bool, bool>(v => !v, v => !v);

    /// <summary>
    /// One expander per parameter group, its rows laid out on the same four columns as the header
    /// ("60,*,100,120"); clicking a row selects its parameter for editing.
    /// </summary>
    private Control CreateParameterGroupItem(ParameterGroup group, INameScope nameScope)
    {
        var expander = new Expander();
        expander.Bind(HeaderedContentControl.HeaderProperty, new Binding("Name"));
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
        expander.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        // Set once from the group's IsEnabled when the item is built. A null group counts as
        // enabled.
        expander.Classes.Set("disabled-group", group is { IsEnabled: false });

        var rows = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ParameterItem>((parameter, _) =>
            {
                // Uses the same column widths as the column header so cells line up under it.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("60,*,100,120") };
                grid.Children.Add(CreateCellText("Index", 0));
                grid.Children.Add(CreateCellText("Name", 1));
                grid.Children.Add(CreateCellText("Unit", 2));
                var valueText = CreateCellText("Value", 3);
                valueText.HorizontalAlignment = HorizontalAlignment.Right;
                grid.Children.Add(valueText);

                var row = new Border
                {
                    Padding = new Thickness(12, 8),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = grid
                };
                // Below the style triggers, so the "selected" style can paint over it.
                row.SetValue(Border.BackgroundProperty, WhiteBrush, BindingPriority.Template);
                row.Classes.Add("parameter-row");
                // Gives a newly built row the current highlight, since UpdateSelectedRows only
                // reaches rows that exist when it runs. A null parameter is never marked.
                row.Classes.Set("selected", parameter != null && ReferenceEquals((DataContext as ParametersViewModel)?.SelectedParameter, parameter));
                row.PointerPressed += (_, _) =>
                {
                    // Reads row.DataContext at press time. Setting SelectedParameter returns to
                    // UpdateSelectedRows only if the view model raises PropertyChanged for it.
                    if (DataContext is ParametersViewModel vm && row.DataContext is ParameterItem item)
                        vm.SelectedParameter = item;
                };
                return row;
            })
        };
        // Resolved against the group, so each expander lists that group's own parameters.
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Parameters"));
        expander.Content = rows;
        return expander;
    }

    private static TextBlock CreateCellText(string path, int column)
    {
        var text = new TextBlock { FontSize = 12, Foreground = LabelBrush, VerticalAlignment = VerticalAlignment.Center };
        // The path is resolved against the row's ParameterItem, for example "Value" in the
        // right-aligned fourth column.
        text.Bind(TextBlock.TextProperty, new Binding(path));
        Grid.SetColumn(text, column);
        return text;
    }

    private void OnInterfaceRadioButtonChecked(object? sender, RoutedEventArgs e)
    {
        // Only a checked RadioButton with a numeric string Tag counts. The CAN radio's Tag "0"
        // parses to 0, giving UpdateInverterSelectedInterface(0). Unchecking, a missing or
        // non-numeric Tag, or another DataContext does nothing.
        if (sender is RadioButton radioButton && 
            radioButton.IsChecked == true &&
            radioButton.Tag is string tagString &&
            int.TryParse(tagString, out int interfaceIndex) &&
            DataContext is ParametersViewModel vm)
        {
            vm.UpdateInverterSelectedInterface(interfaceIndex);
        }
    }
}
