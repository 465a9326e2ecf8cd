/*
 * Builds the claim detail page in code. It registers converters that turn a claim's state and
 * subtype into icon glyphs and captions. It then lays out a header row, a scrolling details grid
 * whose binding context is the view model's Claim, and a bottom button. In that grid, column 0
 * holds icons and column 1 holds values.
 */
using RalriVel.Controls;
using RalriVel.Converters;
using RalriVel.Models;
using RalriVel.ViewModels;
using Microsoft.Maui.Graphics;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace RalriVel.Views;

public partial class ClaimView : ContentPageBase
{
    /// <summary>
    /// The page itself, as x:Name gives it in a XAML page.
    /// </summary>
    private ContentPage MainPageContainer;

    /// <summary>
    /// MainPageContainer is set first because the cancel row binds through it to the page's own
    /// view model, since the scroll view's context is only the Claim.
    /// </summary>
    private void InitializeComponent()
    {
        MainPageContainer = this;
        Shell.SetNavBarIsVisible(this, false);
        Shell.SetTabBarIsVisible(this, false);
        Title = "ClaimView";

        Resources.Add("PinConverter", new CarNumberConverter());
        Resources.Add("StateToIconConverter", new TypeToTypeConverter<ClaimState, string>
        {
            LastIndex = 4,
            K0 = ClaimState.Cancelled,
            V0 = "\uE14C",
            K1 = ClaimState.OutOfTime,
            V1 = "\uE857",
            K2 = ClaimState.Active,
            V2 = "\uE8B5",
            K3 = ClaimState.Waiting,
            V3 = "\uE88B",
            K4 = ClaimState.Archive,
            V4 = "\uE876"
        });
        Resources.Add("StateToTextConverter", new TypeToTypeConverter<ClaimState, string>
        {
            LastIndex = 4,
            K0 = ClaimState.Cancelled,
            V0 = "Отменена",
            K1 = ClaimState.OutOfTime,
            V1 = "Просрочена",
            K2 = ClaimState.Active,
            V2 = "Активная",
            K3 = ClaimState.Waiting,
            V3 = "Отложена до",
            K4 = ClaimState.Archive,
            V4 = "Закрыта"
        });
        Resources.Add("StateToTitleConverter", new TypeToTypeConverter<ClaimState, string>
        {
            LastIndex = 1,
            DefaultValue = "Повторить",
            K0 = ClaimState.Active,
            V0 = "Переслать пин-код",
            K1 = ClaimState.Waiting,
            V1 = "Переслать пин-код"
        });
        Resources.Add("SubtypeToIconConverter", new TypeToTypeConverter<ClaimSubtype, string>
        {
            LastIndex = 2,
            K0 = ClaimSubtype.Pin,
            V0 = "\uE0BC",
            K1 = ClaimSubtype.PinAndComment,
            V1 = "\uE0BC",
            K2 = ClaimSubtype.CarNumber,
            V2 = "\uE531"
        });
        Resources.Add("SubtypeToTextConverter", new TypeToTypeConverter<ClaimSubtype, string>
        {
            LastIndex = 2,
            K0 = ClaimSubtype.Pin,
            V0 = "Пин-код:",
            K1 = ClaimSubtype.PinAndComment,
            V1 = "Пин-код:",
            K2 = ClaimSubtype.CarNumber,
            V2 = "Госномер:"
        });

        var pageGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(new GridLength(30)),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            Margin = new Thickness(5, 0)
        };

        var backView = new BackView
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(2)
        };
        Grid.SetRow(backView, 0);
        backView.SetBinding(BackView.CommandProperty, new Binding("BackCommand"));
        pageGrid.Children.Add(backView);

        var headerLabel = new Label
        {
            Text = "Заявка",
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Style = (Style)LookupResource("Headline"),
            FontSize = 16
        };
        Grid.SetRow(headerLabel, 0);
        pageGrid.Children.Add(headerLabel);

        var scrollView = new ScrollView
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            Margin = new Thickness(10, 10, 0, 0)
        };
        Grid.SetRow(scrollView, 1);
        scrollView.SetBinding(BindableObject.BindingContextProperty, new Binding("Claim"));

        var detailsGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(10)),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(10)),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(20)),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(90))
            },
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            }
        };

        detailsGrid.Children.Add(CaptionLabel("Адрес:", 0));

        detailsGrid.Children.Add(IconLabel("\uE88A", 1));

        var addressLabel = ValueLabel(1);
        addressLabel.SetBinding(Label.TextProperty, new Binding("AddressName"));
        detailsGrid.Children.Add(addressLabel);

        var subtypeLabel = CaptionLabel(null, 3);
        subtypeLabel.SetBinding(Label.TextProperty, new Binding("Subtype", converter: (IValueConverter)LookupResource("SubtypeToTextConverter")));
        detailsGrid.Children.Add(subtypeLabel);

        var subtypeIconLabel = IconLabel(null, 4);
        subtypeIconLabel.SetBinding(Label.TextProperty, new Binding("Subtype", converter: (IValueConverter)LookupResource("SubtypeToIconConverter")));
        detailsGrid.Children.Add(subtypeIconLabel);

        var pinLabel = ValueLabel(4);
        pinLabel.SetBinding(Label.TextProperty, new Binding("Pin", converter: (IValueConverter)LookupResource("PinConverter")));
        detailsGrid.Children.Add(pinLabel);

        var notesLabel = ValueLabel(5);
        notesLabel.SetBinding(Label.TextProperty, new Binding("Notes"));
        notesLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Notes", converter: (IValueConverter)LookupResource("IsNotNullConverter")));
        detailsGrid.Children.Add(notesLabel);

        detailsGrid.Children.Add(CaptionLabel("Статус:", 7));

        var stateLabel = ValueLabel(8);
        stateLabel.SetBinding(Label.TextProperty, new Binding("State", converter: (IValueConverter)LookupResource("StateToTextConverter")));
        detailsGrid.Children.Add(stateLabel);

        var stateIconLabel = IconLabel(null, 8);
        stateIconLabel.SetBinding(Label.TextProperty, new Binding("State", converter: (IValueConverter)LookupResource("StateToIconConverter")));
        detailsGrid.Children.Add(stateIconLabel);

        var waitingLabel = ValueLabel(9);
        waitingLabel.SetBinding(Label.TextProperty, new Binding("Waiting", stringFormat: "{0:d MMM, HH:mm}"));
        waitingLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("Waiting", converter: (IValueConverter)LookupResource("IsNotNullConverter")));
        detailsGrid.Children.Add(waitingLabel);

        detailsGrid.Children.Add(CaptionLabel("Когда:", 11));

        detailsGrid.Children.Add(IconLabel("\uE150", 12));

        var createdLabel = ValueLabel(12);
        createdLabel.SetBinding(Label.TextProperty, new Binding("Created", stringFormat: "{0:d MMM, HH:mm}"));
        detailsGrid.Children.Add(createdLabel);

        detailsGrid.Children.Add(IconLabel("\uE153", 13));

        var validityLabel = ValueLabel(13);
        validityLabel.SetBinding(Label.TextProperty, new Binding("Validity", stringFormat: "{0:d MMM, HH:mm}"));
        detailsGrid.Children.Add(validityLabel);

        var cancelRow = new MenuRowView
        {
            Margin = new Thickness(0, 20)
        };
        Grid.SetRow(cancelRow, 14);
        Grid.SetColumn(cancelRow, 0);
        Grid.SetColumnSpan(cancelRow, 2);
        cancelRow.SetValue(MenuRowView.TitleProperty, "Отменить заявку");
        cancelRow.SetValue(MenuRowView.IconGlyphProperty, LookupResource("TrashGlyph"));
        cancelRow.SetBinding(VisualElement.IsEnabledProperty, new Binding("BindingContext.IsActive", source: MainPageContainer));
        cancelRow.SetBinding(MenuRowView.CommandProperty, new Binding("BindingContext.CancelCommand", source: MainPageContainer));
        detailsGrid.Children.Add(cancelRow);

        scrollView.Content = detailsGrid;
        pageGrid.Children.Add(scrollView);

        var repeatButton = new Button
        {
            Margin = new Thickness(10),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            CornerRadius = 10,
            TextColor = Colors.White
        };
        Grid.SetRow(repeatButton, 2);
        repeatButton.SetAppThemeColor(VisualElement.BackgroundColorProperty, (Color)LookupResource("IconBlueColor"), (Color)LookupResource("DarkBlueColor"));
        repeatButton.SetBinding(Button.TextProperty, new Binding("Claim.State", converter: (IValueConverter)LookupResource("StateToTitleConverter")));
        repeatButton.SetBinding(VisualElement.IsEnabledProperty, new Binding("CommandEnabled"));
        repeatButton.SetBinding(Button.CommandProperty, new Binding("RepeatCommand"));
        repeatButton.Clicked += Button_Clicked;
        pageGrid.Children.Add(repeatButton);

        Content = pageGrid;
    }

    private object LookupResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // Page resources take precedence over application resources with the same key, and null
        // comes back when neither has the key.
        return Application.Current != null && Application.Current.Resources.TryGetValue(key, out value) ? value : null;
    }

    private Label CaptionLabel(string text, int row)
    {
        var label = new Label
        {
            Text = text,
            FontSize = (double)LookupResource("MediumSize"),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            TextColor = (Color)LookupResource("BlueColor")
        };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        // Captions span both columns, so text wider than the icon column runs over the value
        // column.
        Grid.SetColumnSpan(label, 2);
        return label;
    }

    private Label IconLabel(string text, int row)
    {
        var label = new Label
        {
            Text = text,
            FontFamily = (string)LookupResource("IconsFont"),
            FontSize = (double)LookupResource("LargerSize"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            TextColor = (Color)LookupResource("BlueColor")
        };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        return label;
    }

    private Label ValueLabel(int row)
    {
        var label = new Label
        {
            FontSize = (double)LookupResource("MediumSize"),
            Margin = new Thickness(5, 0),
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            TextColor = Colors.Gray
        };
        Grid.SetRow(label, row);
        // Values sit in column 1, beside the icon placed on the same row by IconLabel.
        Grid.SetColumn(label, 1);
        return label;
    }
}
