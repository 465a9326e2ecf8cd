/*
 * Camera image cached in SQLite by CameraID, with most runtime state marked [Ignore]. It keeps two
 * byte buffers: ExchangeBuffers makes the spare buffer current and the old one spare, records the
 * valid byte count in Length and raises the Image change on the main thread. Setting Image
 * directly also updates RefreshDateTime and notifies.
 */
using SQLite;
using System;
using System.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Maui.ApplicationModel;

namespace RalriVel.Models;

[Table("Snapshot")]
public class Snapshot : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Parameterless constructor that SQLite uses to create rows; both timestamps start equal.
    /// </summary>
    public Snapshot() {
        _saveDateTime = DateTime.Now;
        _refreshDateTime = _saveDateTime;
    }

    /// <summary>
    /// A null cam throws at cam.Id.
    /// </summary>
    public Snapshot(Camera cam) {
        Cam = cam;
        CameraID = cam.Id;
        _saveDateTime = DateTime.Now;
        _refreshDateTime = _saveDateTime;
    }

    [PrimaryKey]
    public int CameraID { get; set; }

    byte[] _image;
    byte[] _imageReserved;
    DateTime _refreshDateTime;
    DateTime _saveDateTime;
    /// <summary>
    /// Count of valid bytes in Image; the buffer can be longer, which is why
    /// SnapshotToImageConverter reads only this many.
    /// </summary>
    public int Length { get; set; }

    bool _isLoading;

    double _heightCoeff;

    public double HeightCoeff {
        get => _heightCoeff;
        set {
            if (_heightCoeff != value) {
                _heightCoeff = value;
                OnPropertyChanged();
            }
        }
    }

    public byte[] Image {
        get => _image;
        set {
            // Compares array references, not contents, so assigning the same array again after
            // changing its bytes raises nothing.
            if (_image != value) {
                _image = value;
                _refreshDateTime = DateTime.Now;
                OnPropertyChanged();
            }
        }
    }

    [Ignore]
    public byte[] ImageReserved {
        get => _imageReserved;
        set {
            if (_imageReserved != value) {
                _imageReserved = value;
            }
        }
    }

    [Ignore]
    public Camera Cam { get; set; }

    [Ignore]
    public DateTime RefreshDateTime {
        get => _refreshDateTime;
        set {
            _refreshDateTime = value;
        }
    }

    [Ignore]
    public DateTime SaveDateTime {
        get => _saveDateTime;
        set {
            _saveDateTime = value;
        }
    }

    [Ignore]
    public DateTime Queried { get; set; } = DateTime.Now.AddDays(-1);

    string _password;

    [Ignore]
    public string Password {
        get => _password;
        set
        {
            _password = value;
        }
    }

    [Ignore]
    public bool IsLoading {
        get => _isLoading;
        set {
            if (_isLoading != value) {
                _isLoading = value;
                OnPropertyChanged();
            }
        }
    }

    protected void OnPropertyChanged([CallerMemberName] string propName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }

    public void ExchangeBuffers(int length) {
        // Length is set before the swap and the posted notification, so bindings see it together
        // with the new buffer.
        Length = length;

        // Interlocked.Exchange installs the spare buffer as _image and returns the old image,
        // which becomes the spare: with Image A and reserved B, the result is Image B and reserved
        // A.
        _imageReserved = Interlocked.Exchange(ref _image, _imageReserved);

        _refreshDateTime = DateTime.Now;
        // Raised directly rather than through the Image setter, which would skip it for an equal
        // reference, and posted to the main thread where bound UI updates.
        MainThread.BeginInvokeOnMainThread(() => {
            OnPropertyChanged(nameof(Image));
        });
    }
}
