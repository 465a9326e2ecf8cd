/*
 * Wraps a Claim as a bindable list row, exposing its fields with UTC times converted to local and
 * deriving a display state from the current time. The DateTime-only constructor builds a
 * placeholder with Id 0 that serves as a header row. Synchronize swaps in a new Claim and raises
 * change notifications, while RefreshState re-raises the time-dependent properties once a claim's
 * begin or validity time has been passed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalriVel.Models;

namespace RalriVel.ViewModels;

public partial class ClaimItem(Claim claim) : ObservableObject
{
    private Claim _claim = claim;

    [ObservableProperty]
    private bool _isBusy;

    public ClaimItem(DateTime dt) : this(new Claim { Id = 0, Created = dt })
    {
    }

    public int Id { get { return _claim.Id; } }

    public Claim Claim { get { return _claim; } }

    public DateTime Created { get { return _claim.Created.ToLocalTime(); } }
    
    public ClaimSubtype Subtype { get { return _claim.Subtype; } }

    public bool Cancelled { get { return _claim.Cancelled; } }

    public DateTime BeginTime { get { return _claim.BeginTime.ToLocalTime(); } }

    public DateTime? EndTime { get { return _claim.EndTime?.ToLocalTime(); } }
    
    public DateTime Validity { get { return _claim.Validity.ToLocalTime(); } }

    public DateTime CreateDate { get { return Created.Date; } }
    
    public string Pin { get { return _claim.Pin; } }

    /// <summary>
    /// Waiting rows show the local BeginTime; every other state shows the local Validity.
    /// </summary>
    public DateTime Waiting { get { return State == ClaimState.Waiting 
                            ? BeginTime 
                            : Validity; } }

    public string AddressName { get { return _claim.AddressName; } }
        
    public string Notes { get { return _claim.Notes; } }

    public int AddressId { get { return _claim.AddressId; } }

    /// <summary>
    /// Id 0 marks a header placeholder, such as one built by the DateTime constructor.
    /// </summary>
    public bool IsHeader { get { return _claim.Id == 0; } }

    /// <summary> Состояние заявки </summary>
    public ClaimState State
    {
        // Checks run in priority order against DateTime.UtcNow using the raw claim values, not the
        // local-converted properties. Cancelled wins first; an expired Validity gives OutOfTime
        // without an EndTime and Archive with one. Waiting needs BeginTime after Created and more
        // than 5 seconds ahead, so a BeginTime of now+3s already counts as Active.
        get
        {
            DateTime now = DateTime.UtcNow;

            if (_claim.Cancelled)
                return ClaimState.Cancelled;

            if (_claim.Validity <= now && _claim.EndTime.HasValue == false)
                return ClaimState.OutOfTime;

            if (_claim.Validity <= now)
                return ClaimState.Archive;

            if (_claim.BeginTime > _claim.Created && _claim.BeginTime > now.AddSeconds(5))
                return ClaimState.Waiting;

            return ClaimState.Active;
        }
    }

    public void Synchronize(Claim source)
    {
        // The busy flag is cleared even when the same instance is passed back.
        IsBusy = false;

        // Passing the same reference raises no notifications, so changes made in place to that
        // object are not announced here.
        if (ReferenceEquals(_claim, source))
            return;

        _claim = source;

        OnPropertyChanged(nameof(Created));
        OnPropertyChanged(nameof(Subtype));
        OnPropertyChanged(nameof(Cancelled));
        OnPropertyChanged(nameof(BeginTime));
        OnPropertyChanged(nameof(EndTime));
        OnPropertyChanged(nameof(AddressName));
        OnPropertyChanged(nameof(Notes));
        OnPropertyChanged(nameof(AddressId));
        OnPropertyChanged(nameof(CreateDate));
        OnPropertyChanged(nameof(Validity));
        OnPropertyChanged(nameof(Pin));
        OnPropertyChanged(nameof(Waiting));
        OnPropertyChanged(nameof(State));
    }

    public void RefreshState(DateTime prevRefreshTime, DateTime now, bool changeDate)
    {
        // The arguments are compared with the local-time properties. For example, with
        // prevRefreshTime 10:00, now 10:01 and BeginTime 10:00:30, both checks pass and Waiting
        // and State are re-raised.
        if (BeginTime >= prevRefreshTime || Validity >= prevRefreshTime)
        {
            // Переключился ли статус заявки?
            if (BeginTime <= now || Validity <= now)
            {
                OnPropertyChanged(nameof(Waiting));
                OnPropertyChanged(nameof(State));
            }
        }

        if (changeDate)
        {
            OnPropertyChanged(nameof(CreateDate));
        }
    }

    public void ChangeHeaderDate(DateTime dt)
    {
        // Only header placeholders (Id 0) take a new date; real claims are left untouched.
        if (_claim?.Id != 0)
            return;
        _claim.Created = dt;
        OnPropertyChanged(nameof(CreateDate));
    }
}
