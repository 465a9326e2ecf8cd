/*
 * Shows one ClaimItem as a row and keeps it in step with that item. When the binding context
 * changes, the view unhooks the old item, formats the row from the new one, then listens to its
 * PropertyChanged and refreshes only the parts tied to the changed property. The item's state
 * picks the row's text color from the three bindable colors, and it also sets the state icon and
 * any strikethrough; the subtype picks the type icon, and header items show their creation date.
 */
using RalriVel.ViewModels;

namespace RalriVel.Controls;

public partial class ClaimItemView : ContentView
{		
	/// <summary>
	/// Kept so the handler can be removed from the previous item before a new one is bound.
	/// </summary>
	private ClaimItem _source;

	public ClaimItemView()
	{
		InitializeComponent();
	}

	#region ColorProperties
	/// <summary>
	/// Each color property reapplies the row color on change, so colors set after an item is bound
	/// still take effect.
	/// </summary>
	public static readonly BindableProperty DefaultColorProperty = BindableProperty.Create(
			propertyName: nameof(DefaultColor),
			returnType: typeof(Color),
			declaringType: typeof(ClaimItemView),
			propertyChanged: (bindable, _, _) => ((ClaimItemView)bindable)?.SetRowColorByState());

	public Color DefaultColor
	{
		get => (Color)GetValue(DefaultColorProperty);
		set => SetValue(DefaultColorProperty, value);
	}

	public static readonly BindableProperty ActiveColorProperty = BindableProperty.Create(
		propertyName: nameof(ActiveColor),
		returnType: typeof(Color),
		declaringType: typeof(ClaimItemView),
		propertyChanged: (bindable, _, _) => ((ClaimItemView)bindable)?.SetRowColorByState());

	public Color ActiveColor
	{
		get => (Color)GetValue(ActiveColorProperty);
		set => SetValue(ActiveColorProperty, value);
	}

	public static readonly BindableProperty CancelledColorProperty = BindableProperty.Create(
		propertyName: nameof(CancelledColor),
		returnType: typeof(Color),
		declaringType: typeof(ClaimItemView),
		propertyChanged: (bindable, _, _) => ((ClaimItemView)bindable)?.SetRowColorByState());

	public Color CancelledColor
	{
		get => (Color)GetValue(CancelledColorProperty);
		set => SetValue(CancelledColorProperty, value);
	}
	#endregion

	/// <summary>
	/// Unsubscribing first stops an earlier item from still driving this view; a non-ClaimItem
	/// context makes the cast throw, and a null context just leaves the view unbound.
	/// </summary>
	private void ContentView_BindingContextChanged(object sender, EventArgs e)
	{
		if(_source != null)
			_source.PropertyChanged -= ClaimItemPropertyChanged;
		
		_source = (ClaimItem)((ContentView)sender).BindingContext;
		if (_source != null)
		{
			RunFormat();
			_source.PropertyChanged += ClaimItemPropertyChanged;			
		}
	}

	private void ClaimItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			case (nameof(_source.State)):
				SetRowColorByState();
				SetStateFormatting(_source.State); 
				break;
			case (nameof(_source.Subtype)):
				SetSubtype(_source.Subtype);
				break;
			// A CreateDate change only matters for headers, so both properties re-run the header
			// step.
			case (nameof(_source.IsHeader)):
			case (nameof(_source.CreateDate)):
				SetHeader(_source.IsHeader);
				break;
		}
	}

	void RunFormat()
	{
		if (_source == null)
			return;

		SetHeader(_source.IsHeader);
		SetRowColorByState();
		SetStateFormatting(_source.State);
		SetSubtype(_source.Subtype);
	}

	private void SetRowColorByState()
	{
		if (_source == null)
			return;

		// OutOfTime and any other unlisted state fall back to DefaultColor.
		var color = _source.State switch
		{
			ClaimState.Waiting => DefaultColor,
			ClaimState.Active => ActiveColor,
			ClaimState.Cancelled => CancelledColor,
			_ => DefaultColor
		};

		stateIcon.TextColor = color;
		time.TextColor = color;
		typeIcon.TextColor = color;
		pinText.TextColor = color;
	}

	private void SetStateFormatting(ClaimState state)
	{
		// OutOfTime and other unlisted states yield null, which clears the icon; OutOfTime is
		// marked by strikethrough instead.
		var stateIconText = state switch
		{
			ClaimState.Cancelled => "\ue14c",
			ClaimState.Waiting => "\ue88b",
			ClaimState.Active => "\ue8b5",
			_ => default
		};

		stateIcon.Text = stateIconText;

		if (state == ClaimState.OutOfTime)
		{
			time.TextDecorations = TextDecorations.Strikethrough;
			pinText.TextDecorations = TextDecorations.Strikethrough;
		}
		else
		{
			time.TextDecorations = TextDecorations.None;
			pinText.TextDecorations = TextDecorations.None;
		}
	}

	private void SetSubtype(Models.ClaimSubtype subtype)
	{
		// Pin and PinAndComment share one icon; other subtypes clear it.
		var subtypeText = subtype switch
		{
			Models.ClaimSubtype.Pin => "\ue0bc",
			Models.ClaimSubtype.PinAndComment => "\ue0bc",
			Models.ClaimSubtype.CarNumber => "\ue531",
			_ => default
		};

		typeIcon.Text =  subtypeText;
	}

	private void SetHeader(bool isHeader)
	{
		if (isHeader)
		{
			header.Text = DateHuman(_source.CreateDate);
			header.IsVisible = true;
		}
		else
			header.IsVisible = false;
	}

	private string DateHuman(DateTime dt)
	{
		// Day without a leading zero and the full month name in the current culture, with no year.
		return $"{dt:d MMMM}";
	}

}
