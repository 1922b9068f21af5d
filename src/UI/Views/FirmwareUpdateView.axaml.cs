/*
 * Builds the parameters screen entirely in code. InitializeComponent sets view-level styles and a
 * two-column root grid, puts a searchable, grouped parameter table and a status bar in the left
 * column, and stacks four cards in a scrolling right column. Every control gets its data and
 * commands through bindings by property name against the inherited DataContext, so nothing here
 * reads or writes view-model state directly. Small static factories produce the repeated cards,
 * labels, buttons and styles, and Place assigns grid cells before each child is added.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using BMS.Desktop.UI.Converters;
using BMS.Desktop.UI.Models;

namespace BMS.Desktop.UI.Views;

public partial class ParametersView : UserControl
{
    /// <summary>
    /// Box-shadow text that CreateCard parses for every card, so all cards share one shadow.
    /// </summary>
    private const string CardShadow = "0 1 3 0 #00000010, 0 1 2 0 #0000000F";
    /// <summary>
    /// Path markup parsed with Geometry.Parse for the icon in the Edit Parameter title.
    /// </summary>
    private const string InfoIconData = "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z";

    /// <summary>
    /// Creates the visual tree in code. The converter resource must be added before
    /// CreateBalanceControlCard reads it back from Resources. The root grid and the table card both
    /// cap MaxHeight at the ancestor Window's height, so the table scrolls instead of growing. The
    /// items width is bound to the scroll viewer's width, so rows stretch with horizontal scrolling
    /// disabled. The three status texts share StatusMessage and differ only in colour and
    /// visibility flag. Named controls must be registered before SetNameScope and Complete, which
    /// run last.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Background = new ImmutableSolidColorBrush(0xFFF5F5F5);
        Resources.Add("InverseBooleanConverter", new InverseBooleanConverter());

        Styles.Add(CreateStyle(s => s.OfType<Expander>(),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
            (TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFE0E0E0)),
            (TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
            (TemplatedControl.PaddingProperty, new Thickness(0)),
            (Layoutable.MarginProperty, new Thickness(0))));
        Styles.Add(CreateStyle(s => s.OfType<Expander>().Template().OfType<ToggleButton>().Name("PART_toggle"),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFF9FAFB)),
            (TemplatedControl.PaddingProperty, new Thickness(12, 8))));
        Styles.Add(CreateStyle(s => s.OfType<Expander>().Template().OfType<ContentPresenter>(),
            (ContentPresenter.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (ContentPresenter.PaddingProperty, new Thickness(0))));
        Styles.Add(CreateStyle(s => s.OfType<Border>().Class("parameter-row"),
            (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)));
        Styles.Add(CreateStyle(s => s.OfType<Border>().Class("parameter-row").Class("selected"),
            (Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFEFF6FF))));
        Styles.Add(CreateStyle(s => s.OfType<Expander>().Class("disabled-group"),
            (Visual.OpacityProperty, 0.55)));
        Styles.Add(CreateStyle(s => s.OfType<Border>().Class("parameter-row").Class(":disabled"),
            (InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow))));
        Styles.Add(CreateStyle(s => s.OfType<Border>().Class("parameter-row").Class(":disabled").Class(":pointerover"),
            (Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF))));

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

        // Left column: parameter table
        var leftPanel = Place(new Grid { VerticalAlignment = VerticalAlignment.Stretch }, 0, 0);
        rootGrid.Children.Add(leftPanel);

        var parametersCard = CreateCard();
        parametersCard.Margin = new Thickness(0, 0, 20, 0);
        parametersCard.Bind(Layoutable.MaxHeightProperty, CreateWindowHeightBinding());
        leftPanel.Children.Add(parametersCard);

        var cardGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        parametersCard.Child = cardGrid;

        var headerGrid = Place(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 12)
        }, 0, 0);
        cardGrid.Children.Add(headerGrid);

        headerGrid.Children.Add(Place(new TextBlock
        {
            Text = "Parameters",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.5,
            VerticalAlignment = VerticalAlignment.Center
        }, 0, 0));

        var toolbar = Place(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        }, 0, 1);
        headerGrid.Children.Add(toolbar);

        var readButton = CreatePrimaryButton("Read", "ReadParametersCommand");
        ToolTip.SetTip(readButton, "Read parameters from BMS");
        readButton.Styles.Add(CreateHoverStyle(0xFF2563EB));
        toolbar.Children.Add(readButton);

        var writeButton = CreateSecondaryButton("Write", "WriteParametersCommand");
        ToolTip.SetTip(writeButton, "Write changed parameters to BMS");
        writeButton.Styles.Add(CreatePresenterHoverStyle(0xFFF5F5F5));
        writeButton.Styles.Add(CreateDisabledStyle());
        toolbar.Children.Add(writeButton);

        var restoreButton = CreateButton("Restore Defaults", "RestoreDefaultsCommand",
            0xFFFFFFFF, 0xFFCC0000, 0xFFCC0000);
        ToolTip.SetTip(restoreButton, "Restore all parameters to default values");
        restoreButton.Styles.Add(CreateHoverStyle(0xFFFFF5F5));
        toolbar.Children.Add(restoreButton);

        toolbar.Children.Add(new Border
        {
            Width = 1,
            Background = new ImmutableSolidColorBrush(0xFFE0E0E0),
            Margin = new Thickness(4, 0)
        });

        var searchBox = new TextBox
        {
            Watermark = "Find parameter...",
            Width = 160,
            VerticalAlignment = VerticalAlignment.Center
        };
        searchBox.Bind(TextBox.TextProperty, CreateBinding("SearchText"));
        toolbar.Children.Add(searchBox);

        var findButton = CreateSecondaryButton("Find", "FindParameterCommand");
        findButton.Styles.Add(CreateHoverStyle(0xFFF5F5F5));
        toolbar.Children.Add(findButton);

        var tableBorder = Place(new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFE0E0E0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true
        }, 1, 0);
        cardGrid.Children.Add(tableBorder);

        var tableGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        tableBorder.Child = tableGrid;

        var columnHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("60,*,100,120") };
        columnHeaderGrid.Children.Add(Place(CreateColumnHeader("Index"), 0, 0));
        columnHeaderGrid.Children.Add(Place(CreateColumnHeader("Name"), 0, 1));
        columnHeaderGrid.Children.Add(Place(CreateColumnHeader("Unit"), 0, 2));
        var valueHeader = CreateColumnHeader("Value");
        valueHeader.HorizontalAlignment = HorizontalAlignment.Right;
        columnHeaderGrid.Children.Add(Place(valueHeader, 0, 3));

        tableGrid.Children.Add(Place(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFF9FAFB),
            Padding = new Thickness(12, 8),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE0E0E0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = columnHeaderGrid
        }, 0, 0));

        var parameterScrollViewer = Place(new ScrollViewer
        {
            Name = "ParameterScrollViewer",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        }, 1, 0);
        nameScope.Register("ParameterScrollViewer", parameterScrollViewer);
        tableGrid.Children.Add(parameterScrollViewer);

        var parameterItems = new ItemsControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsPanel = new FuncTemplate<Panel?>(CreateParameterItemsPanel),
            ItemTemplate = new FuncDataTemplate<ParameterGroup>((group, _) => CreateParameterGroupView(group))
        };
        parameterItems.Bind(ItemsControl.ItemsSourceProperty, CreateBinding("ParameterGroups"));
        parameterItems.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width") { Source = parameterScrollViewer });
        parameterScrollViewer.Content = parameterItems;

        var statusBorder = Place(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFF9FAFB),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE0E0E0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            Margin = new Thickness(0, 12, 0, 0)
        }, 2, 0);
        statusBorder.Bind(Visual.IsVisibleProperty, CreateBinding("HasStatusMessage"));
        cardGrid.Children.Add(statusBorder);

        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        statusBorder.Child = statusGrid;

        var statusMessages = Place(new Panel(), 0, 0);
        statusMessages.Children.Add(CreateStatusText(0xFF16A34A, "IsStatusSuccess"));
        statusMessages.Children.Add(CreateStatusText(0xFFDC2626, "IsStatusError"));
        statusMessages.Children.Add(CreateStatusText(0xFF374151, "IsStatusInfo"));
        statusGrid.Children.Add(statusMessages);

        var statusTime = Place(new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF6B7280),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        }, 0, 1);
        statusTime.Bind(TextBlock.TextProperty, CreateBinding("StatusTimestamp"));
        statusGrid.Children.Add(statusTime);

        // Right column: editing and feature cards
        var sideScrollViewer = Place(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        }, 0, 1);
        rootGrid.Children.Add(sideScrollViewer);

        var sidePanel = new StackPanel { Spacing = 16 };
        sideScrollViewer.Content = sidePanel;

        sidePanel.Children.Add(CreateEditCard());
        sidePanel.Children.Add(CreateFunctionControlCard());
        sidePanel.Children.Add(CreateInverterProtocolCard());
        sidePanel.Children.Add(CreateBalanceControlCard());

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds the editing card: an icon title, a details box with name, range and current value, an
    /// input bound to EditValue, a validation line and Apply/Reset buttons.
    /// </summary>
    private Border CreateEditCard()
    {
        var card = CreateCard();
        var content = new StackPanel { Spacing = 12 };
        card.Child = content;

        var titleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // Column 0 is Auto-sized, so the 18-pixel icon takes only its width plus its 8-pixel right
        // margin, and the title fills the rest.
        titleGrid.Children.Add(Place(new Path
        {
            Data = Geometry.Parse(InfoIconData),
            Fill = new ImmutableSolidColorBrush(0xFF3B82F6),
            Width = 18,
            Height = 18,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        }, 0, 0));
        var title = CreateSectionTitle("Edit Parameter");
        title.VerticalAlignment = VerticalAlignment.Center;
        titleGrid.Children.Add(Place(title, 0, 1));
        content.Children.Add(titleGrid);

        var detailsPanel = new StackPanel { Spacing = 4 };
        content.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFF9FAFB),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE0E0E0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = detailsPanel
        });

        var selectedName = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF1F2937),
            TextWrapping = TextWrapping.Wrap
        };
        selectedName.Bind(TextBlock.TextProperty, CreateBinding("SelectedParameterName"));
        detailsPanel.Children.Add(selectedName);

        // Two equal star columns give the range text and the current-value text half of the
        // details width each.
        var detailsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        detailsGrid.Children.Add(Place(CreateDetailText("SelectedParameterRangeText"), 0, 0));
        detailsGrid.Children.Add(Place(CreateDetailText("SelectedParameterCurrentValueText"), 0, 1));
        detailsPanel.Children.Add(detailsGrid);

        var valueBox = new TextBox { Watermark = "Enter new value..." };
        valueBox.Bind(TextBox.TextProperty, CreateBinding("EditValue"));
        // The input stays disabled until a parameter is selected; its text follows EditValue
        // either way.
        valueBox.Bind(InputElement.IsEnabledProperty, CreateBinding("HasSelectedParameter"));
        content.Children.Add(valueBox);

        var validationText = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFEF4444),
            TextWrapping = TextWrapping.Wrap
        };
        validationText.Bind(TextBlock.TextProperty, CreateBinding("EditValidationError"));
        // The error line is visible only while HasEditValidationError is true, so it takes no
        // space when there is no error.
        validationText.Bind(Visual.IsVisibleProperty, CreateBinding("HasEditValidationError"));
        content.Children.Add(validationText);

        var buttonGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        content.Children.Add(buttonGrid);

        // Apply and Reset each have a 4-pixel inner margin, which leaves an 8-pixel gap between
        // the two half-width buttons.
        var applyButton = CreatePrimaryButton("Apply", "ApplyEditCommand");
        applyButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        applyButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        applyButton.Margin = new Thickness(0, 0, 4, 0);
        applyButton.Styles.Add(CreatePresenterHoverStyle(0xFF2563EB));
        // Fades the button to half opacity whenever it is disabled, as when its bound command
        // cannot execute.
        applyButton.Styles.Add(CreateDisabledStyle());
        buttonGrid.Children.Add(Place(applyButton, 0, 0));

        var resetButton = CreateSecondaryButton("Reset", "ResetEditCommand");
        resetButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        resetButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        resetButton.Margin = new Thickness(4, 0, 0, 0);
        resetButton.Styles.Add(CreatePresenterHoverStyle(0xFFF5F5F5));
        resetButton.Styles.Add(CreateDisabledStyle());
        buttonGrid.Children.Add(Place(resetButton, 0, 1));

        return card;
    }

    /// <summary>
    /// Builds the feature-switch card; the whole card is hidden unless ShowFunctionControl is true.
    /// </summary>
    private Border CreateFunctionControlCard()
    {
        var card = CreateCard();
        card.Bind(Visual.IsVisibleProperty, CreateBinding("ShowFunctionControl"));
        var content = new StackPanel { Spacing = 12 };
        card.Child = content;

        content.Children.Add(CreateSectionTitle("Function Control"));
        content.Children.Add(new TextBlock
        {
            Text = "Configure which BMS features are enabled. Changes apply when you click Write.",
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF6B7280),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // Three rows by two columns hold five checkboxes filled row by row, so row 2, column 1
        // stays empty.
        var optionsGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };
        content.Children.Add(optionsGrid);

        // Left boxes get an 8-pixel right margin and right boxes an 8-pixel left margin, giving 16
        // pixels between the columns; the last row has no bottom margin.
        optionsGrid.Children.Add(CreateFunctionCheckBox("Heating Enable", "HeatingEnabled",
            "Enable/disable heating control (bit 0)", 0, 0, new Thickness(0, 0, 8, 8)));
        optionsGrid.Children.Add(CreateFunctionCheckBox("Current Limit", "CurrentLimitEnabled",
            "Enable/disable current limiting (bit 1)", 0, 1, new Thickness(8, 0, 0, 8)));
        optionsGrid.Children.Add(CreateFunctionCheckBox("Anti Thief", "AntiThiefEnabled",
            "Enable/disable anti-theft protection (bit 2)", 1, 0, new Thickness(0, 0, 8, 8)));
        optionsGrid.Children.Add(CreateFunctionCheckBox("Cooling Enable", "CoolingEnabled",
            "Enable/disable cooling control (bit 3)", 1, 1, new Thickness(8, 0, 0, 8)));
        optionsGrid.Children.Add(CreateFunctionCheckBox("Buzzer", "BuzzerEnabled",
            "Enable/disable buzzer alerts (bit 4)", 2, 0, new Thickness(0, 0, 8, 0)));

        return card;
    }

    /// <summary>
    /// Builds the inverter interface and protocol card, with its own Read/Write command row.
    /// </summary>
    private Border CreateInverterProtocolCard()
    {
        var card = CreateCard();
        var content = new StackPanel { Spacing = 12 };
        card.Child = content;

        content.Children.Add(CreateSectionTitle("Inverter Protocol"));

        var interfacePanel = new StackPanel { Spacing = 8 };
        interfacePanel.Children.Add(CreateFieldLabel("Interface"));
        var interfaceOptions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        interfacePanel.Children.Add(interfaceOptions);
        content.Children.Add(interfacePanel);

        // The radio binds two-way to IsCanInterface and also routes its Checked event, direct or
        // bubbled, to OnInterfaceRadioButtonChecked; Tag carries the text "0".
        var canRadio = new RadioButton
        {
            Content = "CAN",
            GroupName = "Interface",
            Tag = "0"
        };
        canRadio.Bind(ToggleButton.IsCheckedProperty, CreateBinding("IsCanInterface", BindingMode.TwoWay));
        canRadio.AddHandler(ToggleButton.CheckedEvent, OnInterfaceRadioButtonChecked,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        interfaceOptions.Children.Add(canRadio);

        // Fixed 80-pixel label columns alternate with star columns, so the two combo boxes split
        // the remaining width equally.
        var protocolGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto"),
            ColumnDefinitions = new ColumnDefinitions("80,*,80,*")
        };
        content.Children.Add(protocolGrid);

        var canLabel = CreateFieldLabel("CAN");
        // Clears the label's default bottom margin so it centres vertically beside the combo box.
        canLabel.Margin = default;
        canLabel.VerticalAlignment = VerticalAlignment.Center;
        protocolGrid.Children.Add(Place(canLabel, 0, 0));

        var protocolBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 8, 0)
        };
        protocolBox.Bind(ItemsControl.ItemsSourceProperty, CreateBinding("CanProtocols"));
        protocolBox.Bind(SelectingItemsControl.SelectedItemProperty, CreateBinding("SelectedCanProtocol"));
        protocolGrid.Children.Add(Place(protocolBox, 0, 1));

        var versionLabel = CreateFieldLabel("Version");
        versionLabel.VerticalAlignment = VerticalAlignment.Center;
        versionLabel.Margin = new Thickness(8, 0);
        protocolGrid.Children.Add(Place(versionLabel, 0, 2));

        var versionBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        versionBox.Bind(ItemsControl.ItemsSourceProperty, CreateBinding("ProtocolVersions"));
        versionBox.Bind(SelectingItemsControl.SelectedItemProperty, CreateBinding("SelectedProtocolVersion"));
        protocolGrid.Children.Add(Place(versionBox, 0, 3));

        content.Children.Add(CreateReadWriteRow("ReadInverterProtocolCommand", "WriteInverterProtocolCommand"));

        return card;
    }

    /// <summary>
    /// Builds the balancing card, where the OFF and ON radios are two views of the single
    /// IsBalancingEnabled flag.
    /// </summary>
    private Border CreateBalanceControlCard()
    {
        var card = CreateCard();
        var content = new StackPanel { Spacing = 12 };
        card.Child = content;

        content.Children.Add(CreateSectionTitle("Balance Control"));

        var balancingPanel = new StackPanel { Spacing = 8 };
        balancingPanel.Children.Add(CreateFieldLabel("Cell Balancing"));
        var balancingOptions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        balancingPanel.Children.Add(balancingOptions);
        content.Children.Add(balancingPanel);

        var offRadio = new RadioButton { Content = "OFF", GroupName = "Balancing" };
        // Both radios bind two-way to IsBalancingEnabled, but this binding inverts it: checking
        // OFF writes false, and a true flag shows ON checked and OFF unchecked.
        var offBinding = CreateBinding("IsBalancingEnabled", BindingMode.TwoWay);
        // The cast throws if the stored resource is not an IValueConverter.
        offBinding.Converter = (IValueConverter?)Resources["InverseBooleanConverter"];
        offRadio.Bind(ToggleButton.IsCheckedProperty, offBinding);
        balancingOptions.Children.Add(offRadio);

        var onRadio = new RadioButton { Content = "ON", GroupName = "Balancing" };
        onRadio.Bind(ToggleButton.IsCheckedProperty, CreateBinding("IsBalancingEnabled", BindingMode.TwoWay));
        balancingOptions.Children.Add(onRadio);

        content.Children.Add(CreateReadWriteRow("ReadBalanceCommand", "WriteBalanceCommand"));

        return card;
    }

    /// <summary>
    /// Creates the Read (secondary) and Write (primary) half-width button row shared by the
    /// protocol and balance cards, each button bound to the given command path.
    /// </summary>
    private static Grid CreateReadWriteRow(string readCommandPath, string writeCommandPath)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 8, 0, 0)
        };

        var readButton = CreateSecondaryButton("Read", readCommandPath);
        readButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        readButton.Margin = new Thickness(0, 0, 4, 0);
        readButton.Styles.Add(CreatePresenterHoverStyle(0xFFF5F5F5));
        grid.Children.Add(Place(readButton, 0, 0));

        var writeButton = CreatePrimaryButton("Write", writeCommandPath);
        writeButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        writeButton.Margin = new Thickness(4, 0, 0, 0);
        writeButton.Styles.Add(CreateHoverStyle(0xFF2563EB));
        grid.Children.Add(Place(writeButton, 0, 1));

        return grid;
    }

    /// <summary>
    /// Returns a bound checkbox that is already placed in the given grid cell, so the caller can
    /// add it directly.
    /// </summary>
    private static CheckBox CreateFunctionCheckBox(string content, string path, string tip, int row, int column, Thickness margin)
    {
        var checkBox = new CheckBox
        {
            Content = content,
            FontSize = 12,
            Margin = margin
        };
        // Uses the default binding mode, so IsChecked's own default decides whether toggles flow
        // back to path.
        checkBox.Bind(ToggleButton.IsCheckedProperty, CreateBinding(path));
        ToolTip.SetTip(checkBox, tip);
        return Place(checkBox, row, column);
    }

    /// <summary>
    /// Every card gets this border, padding and shadow; the "card" class lets a style selector
    /// match cards by class.
    /// </summary>
    private static Border CreateCard()
    {
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE0E0E0),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20),
            BoxShadow = BoxShadows.Parse(CardShadow)
        };
        card.Classes.Add("card");
        return card;
    }

    private static TextBlock CreateSectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeight.SemiBold,
        Foreground = new ImmutableSolidColorBrush(0xFF1F2937)
    };

    private static TextBlock CreateFieldLabel(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Foreground = new ImmutableSolidColorBrush(0xFF666666),
        Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// Headers are left-aligned by default; the caller right-aligns the Value header to match its
    /// column.
    /// </summary>
    private static TextBlock CreateColumnHeader(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeight.SemiBold,
        Foreground = new ImmutableSolidColorBrush(0xFF374151)
    };

    /// <summary>
    /// The text comes only from the binding, so it stays empty until the DataContext supplies the
    /// path.
    /// </summary>
    private static TextBlock CreateDetailText(string path)
    {
        var text = new TextBlock
        {
            FontSize = 11,
            Foreground = new ImmutableSolidColorBrush(0xFF666666)
        };
        text.Bind(TextBlock.TextProperty, CreateBinding(path));
        return text;
    }

    /// <summary>
    /// Every status text shows the same StatusMessage, so the visibility flag named by
    /// visibilityPath decides which colour is seen.
    /// </summary>
    private static TextBlock CreateStatusText(uint color, string visibilityPath)
    {
        var text = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(color),
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.TextProperty, CreateBinding("StatusMessage"));
        text.Bind(Visual.IsVisibleProperty, CreateBinding(visibilityPath));
        return text;
    }

    /// <summary>
    /// Unlike CreateButton, this sets no border brush or thickness.
    /// </summary>
    private static Button CreatePrimaryButton(string content, string commandPath)
    {
        var button = new Button
        {
            Content = content,
            Background = new ImmutableSolidColorBrush(0xFF3370FF),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
            FontWeight = FontWeight.SemiBold
        };
        button.Bind(Button.CommandProperty, CreateBinding(commandPath));
        return button;
    }

    /// <summary>
    /// The secondary look is CreateButton with fixed colours; Restore Defaults calls CreateButton
    /// directly with its own colours.
    /// </summary>
    private static Button CreateSecondaryButton(string content, string commandPath) =>
        CreateButton(content, commandPath, 0xFFFFFFFF, 0xFF000000, 0xFFD3D3D3);

    /// <summary>
    /// Colours are 32-bit ARGB values. The command is bound by path against the DataContext, so a
    /// path that does not resolve leaves Command unset.
    /// </summary>
    private static Button CreateButton(string content, string commandPath, uint background, uint foreground, uint border)
    {
        var button = new Button
        {
            Content = content,
            Background = new ImmutableSolidColorBrush(background),
            Foreground = new ImmutableSolidColorBrush(foreground),
            BorderBrush = new ImmutableSolidColorBrush(border),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(8),
            FontWeight = FontWeight.SemiBold
        };
        button.Bind(Button.CommandProperty, CreateBinding(commandPath));
        return button;
    }

    /// <summary>
    /// Sets the Button's own Background while the pointer is over it. Added to one button's Styles,
    /// it applies only to that button.
    /// </summary>
    private static Style CreateHoverStyle(uint color) =>
        CreateStyle(s => s.OfType<Button>().Class(":pointerover"),
            (TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(color)));

    /// <summary>
    /// Targets the ContentPresenter inside the button template while the pointer is over it, so it
    /// sets a background painted by the presenter rather than by the Button.
    /// </summary>
    private static Style CreatePresenterHoverStyle(uint color) =>
        CreateStyle(s => s.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>(),
            (ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(color)));

    /// <summary>
    /// Halves the opacity of a disabled button.
    /// </summary>
    private static Style CreateDisabledStyle() =>
        CreateStyle(s => s.OfType<Button>().Class(":disabled"),
            (Visual.OpacityProperty, 0.5));

    /// <summary>
    /// Builds a Style from a selector chain and property/value pairs. The selector function gets
    /// null as the start of a new chain, so callers write s.OfType&lt;T&gt;()…. With no setters,
    /// the style matches but changes nothing.
    /// </summary>
    private static Style CreateStyle(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
    {
        var style = new Style { Selector = selector(null) };
        foreach (var (property, value) in setters)
        {
            style.Setters.Add(new Setter(property, value));
        }
        return style;
    }

    /// <summary>
    /// Default mode lets each target property use its own binding direction; pass TwoWay where the
    /// view must write back, as the radios do.
    /// </summary>
    private static Binding CreateBinding(string path, BindingMode mode = BindingMode.Default) =>
        new(path) { Mode = mode };

    /// <summary>
    /// Returns a new binding on each call to the Bounds.Height of the nearest Window in the visual
    /// tree. Until the view is attached under a window, there is no ancestor and the binding yields
    /// no value.
    /// </summary>
    private static Binding CreateWindowHeightBinding() => new("Bounds.Height")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(Window),
            Tree = TreeType.Visual
        }
    };

    /// <summary>
    /// Sets the attached Grid row and column and returns the same control with its own type, so it
    /// can be placed and added in one expression. The values only take effect when the control's
    /// parent is a Grid.
    /// </summary>
    private static T Place<T>(T control, int row, int column) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }
}
