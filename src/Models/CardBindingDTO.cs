/*
 * Saved card entry whose Autopayment value drives IsOn and IsMain. The auto-properties raise no
 * notifications themselves, so OnPropertyChanged is public for code that changes them.
 */
using System.Runtime.CompilerServices;
using System.ComponentModel;
using SQLite;

namespace RalriVel.Models;

public class CardBindingDTO : INotifyPropertyChanged
{
	public string CardBindingId { get; set; }
	public string MaskedPan { get; set; }
	public string ExpiryDate { get; set; }
	public AutopaymentTypes Autopayment { get; set; }

    /// <summary>
    /// Any non-default AutopaymentTypes value counts as on, not only Main.
    /// </summary>
    public bool IsOn => Autopayment != default;
    public bool IsMain => Autopayment == AutopaymentTypes.Main;

    public event PropertyChangedEventHandler PropertyChanged;
    public void OnPropertyChanged([CallerMemberName] string propName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
}
