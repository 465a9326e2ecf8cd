/*
 * Shows a live snapshot for one hierarchy item and, when that item is an EBarrier, lets the user
 * open it. Navigation supplies the item and address name through ApplyQueryAttributes. If the
 * network allows, InitializeAsync then starts two background tasks that share one 45 second token:
 * one polls the snapshot's refresh time to drive IsLoading, and the other asks the video service
 * to play the snapshot. DisappearAsync cancels and disposes that token, which ends the polling
 * loop.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalriVel.Models;
using RalriVel.Services;
using RalriVel.ViewModels.Base;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;

namespace RalriVel.ViewModels
{
    public partial class SnapshotVideoViewModel : ViewModelBase
    {
        private readonly IAddressService _addressService;
        private readonly IVideoService _videoService;

        [ObservableProperty]
        private HierarhicalItem? _item;

        [ObservableProperty]
        private string? _addrName;

        [ObservableProperty]
        private Snapshot? _snapshot;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private int _openState;

        private CancellationTokenSource? _tokenSource;

        public SnapshotVideoViewModel(
            IAddressService addressService,
            IVideoService videoService,
            INavigationService navigationService,
            ISettingsService settingsService) : base(navigationService, settingsService, false)
        {
            _addressService = addressService;
            _videoService = videoService;
        }

        public override void ApplyQueryAttributes(IDictionary<string, object> query)
        {
            if (query.TryGetValue("ItemToShow", out var itemParam))
            {
                // Only an item that carries a Snapshot is accepted; otherwise Item and Snapshot
                // keep their earlier values.
                if (itemParam is HierarhicalItem hi && hi.Snapshot != null)
                {
                    Item = hi;
                    Snapshot = hi.Snapshot;
                }
            }

            if (query.TryGetValue("AddressName", out var addressParam))
            {
                if (addressParam is string addr && !string.IsNullOrWhiteSpace(addr))
                {
                    AddrName = addr;
                }
            }

            // The dictionary is emptied after reading so that its entries are not processed again.
            query.Clear();
        }

        public override Task InitializeAsync()
        {
            // Не делаем запросы по сети, если нет подключения.
            var access = Connectivity.Current.NetworkAccess;
            if (access == NetworkAccess.Local || access == NetworkAccess.None)
            {
                return base.InitializeAsync();
            }

            // The token expires after 45 seconds even while the page is visible, which ends the
            // loading loop and reaches the playback call through the same token.
            _tokenSource = new CancellationTokenSource(45 * 1000);
            var token = _tokenSource.Token;

            // Индикация загрузки
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // The property is read on each pass so that a replaced Snapshot is picked up,
                    // and a null Snapshot ends the loop.
                    var snapshot = Snapshot;
                    if (snapshot == null)
                    {
                        return;
                    }

                    // Loading is shown once the last frame is more than 1.5 seconds old, checked
                    // every 200 ms: a frame refreshed 2 s ago shows loading, and one refreshed 0.8
                    // s ago does not.
                    IsLoading = (DateTime.Now - snapshot.RefreshDateTime).TotalMilliseconds > 1500;
                    try
                    {
                        // Cancellation during the delay is swallowed, and the loop condition then
                        // exits.
                        await Task.Delay(200, token);
                    }
                    catch { }
                }
            }, token);

            // Получение снимков
            Task.Run(async () =>
            {
                // This relies on ApplyQueryAttributes having set Snapshot.
                await _videoService.PlaySingleByJpegMarkersAsync(Snapshot!, token);
            });

            return base.InitializeAsync();
        }

        public override Task DisappearAsync()
        {
            try
            {
                // The indicator is cleared directly because the stopped loop will not update it
                // again.
                IsLoading = false;
                _tokenSource?.Cancel();
                _tokenSource?.Dispose();
            }
            catch { }

            return base.DisappearAsync();
        }

        [RelayCommand]
        private async Task OpenAsync()
        {
            // OpenState acts as a small state machine where 0 is idle, -1 is pending and 1 is
            // opened. Only an idle state with an EBarrier item goes on, so taps during a request
            // or after success are ignored.
            if (OpenState != 0 || !(Item?.Item is EBarrier barrier))
            {
                return;
            }

            OpenState = -1;
            var (result, msg) = await _addressService.OpenBarrierAsync(barrier.Id);

            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Every result except OK returns to idle so that the user can try again.
                // NeedRegistration also sends the user to login, and any result not listed shows
                // the service message.
                switch (result)
                {
                    case WebResult.NeedRegistration:
                        OpenState = 0;
                        GoToLogin();
                        break;
                    case WebResult.OK:
                        OpenState = 1;
                        break;
                    case WebResult.Cancel:
                        OpenState = 0;
                        break;
                    default:
                        OpenState = 0;
                        AlertMessage = msg;
                        break;
                }
            });
        }
    }
}
