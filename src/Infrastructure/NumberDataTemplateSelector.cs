/*
 * Picks a template from the item's NumSelector: 1, 2 and 3 select Template1, Template2 and
 * Template3. Any other value, a null item or an unset chosen template falls back to
 * DefaultTemplate, and items that do not implement INumSelector make the cast throw.
 */
using Microsoft.Maui.Controls;

namespace RalriVel.Infrastructure;

public class NumberDataTemplateSelector : DataTemplateSelector
{
	public DataTemplate Template1 { get; set; }
	public DataTemplate Template2 { get; set; }
	public DataTemplate Template3 { get; set; }
	public DataTemplate DefaultTemplate { get; set; }
	protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
	{
		var num = ((INumSelector)item)?.NumSelector;
		DataTemplate template = num switch
		{
			1 => Template1,
			2 => Template2,
			3 => Template3,
			_ => null
		};
		return template ?? DefaultTemplate;
	}
}
