using CommunityToolkit.Maui.Converters;
using RalriVel.Services;
using RalriVel.ViewModels;
using RalriVel.Models;

namespace RalriVel.Views;

public partial class ClaimView : ContentPageBase
{
    /// <summary>
    /// Labels inside the claim layout bind to ClaimItem members because that layout's binding
    /// context is the view model's Claim.
    /// </summary>
    private void InitializeComponent()
    {
        var backButton = new Button { Text = "Back", HorizontalOptions = LayoutOptions.Start };
        backButton.SetBinding(Button.CommandProperty, nameof(ClaimViewModel.BackCommand));

        var addressLabel = new Label { FontSize = 20, FontAttributes = FontAttributes.Bold };
        addressLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.AddressName));

        var subtypeLabel = new Label { FontSize = 16 };
        subtypeLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.Subtype));

        var subtypeDetailLabel = new Label();
        subtypeDetailLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.Subtype), stringFormat: "Type: {0}");

        var pinLabel = new Label();
        pinLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.Pin), stringFormat: "PIN: {0}");

        var notesLabel = new Label();
        notesLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.Notes));
        notesLabel.SetBinding(IsVisibleProperty, nameof(ClaimItem.Notes), converter: new IsStringNotNullOrEmptyConverter());

        var stateLabel = new Label { FontAttributes = FontAttributes.Bold };
        stateLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.State));

        var stateDetailLabel = new Label();
        stateDetailLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.State), stringFormat: "State: {0}");

        var waitingDateLabel = new Label();
        waitingDateLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.Waiting), stringFormat: "Waiting: {0:d}");

        var waitingTimeLabel = new Label();
        waitingTimeLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.Waiting), stringFormat: "{0:t}");

        var createdLabel = new Label();
        createdLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.Created), stringFormat: "Created: {0:g}");

        var validityLabel = new Label();
        validityLabel.SetBinding(Label.TextProperty, nameof(ClaimItem.Validity), stringFormat: "Valid until: {0:g}");

        var claimLayout = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                addressLabel,
                subtypeLabel,
                subtypeDetailLabel,
                pinLabel,
                notesLabel,
                stateLabel,
                stateDetailLabel,
                waitingDateLabel,
                waitingTimeLabel,
                createdLabel,
                validityLabel
            }
        };
        claimLayout.SetBinding(BindingContextProperty, nameof(ClaimViewModel.Claim));

        var repeatButton = new Button { Text = "Repeat" };
        repeatButton.SetBinding(Button.CommandParameterProperty, $"{nameof(ClaimViewModel.Claim)}.{nameof(ClaimItem.State)}");
        repeatButton.SetBinding(IsEnabledProperty, nameof(ClaimViewModel.CommandEnabled));
        repeatButton.SetBinding(Button.CommandProperty, nameof(ClaimViewModel.RepeatCommand));

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16,
                Spacing = 12,
                Children =
                {
                    backButton,
                    claimLayout,
                    repeatButton
                }
            }
        };
    }
}
