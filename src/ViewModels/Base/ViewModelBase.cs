/*
 * Base for view models that wires navigation and settings services, runs initialization through a
 * command that sets IsInitialized when done, and holds navigation query parameters until
 * InitializeAsync clears them. It offers self-clearing alert and top messages, a serial background
 * work queue, an optional loop that rotates a sync icon while the page is shown, and helpers for
 * navigation and main-thread dialogs. InitializeAsync marks the page as shown and DisappearAsync
 * ends the rotation loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalriVel.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace RalriVel.ViewModels.Base;

public abstract partial class ViewModelBase : ObservableObject, IViewModelBase, IQueryAttributable
{
    public INavigationService NavigationService { get; }
    public ISettingsService SettingsService { get; }
    private string _alertMessage;
    private string _topMessage;
    private bool _workerStarted;

    /// <summary>
    /// Filled by ApplyQueryAttributes and exposed as QueryParams; emptied at the end of base
    /// InitializeAsync, so overrides must read it before calling the base method.
    /// </summary>
    private Dictionary<string, object?> _queryParams = new();
    private readonly Queue<Action> _works = new Queue<Action>();
    private readonly object _worksLocker = new object();

    [ObservableProperty]
    private double _syncRotate;

    protected bool _syncIsStarted = false;
    protected bool _isAppeared;
    /// <summary>
    /// Chosen at construction; when true, InitializeAsync starts the rotation loop.
    /// </summary>
    private bool _syncMonitor;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isInitialized;

    public IAsyncRelayCommand InitializeAsyncCommand { get; }

    /// <summary>
    /// False when either the settings service or its state is null.
    /// </summary>
    public bool IsTesting => SettingsService?.State?.IsTesting ?? false;

    public ViewModelBase(INavigationService navigationService, ISettingsService settingsService,
        bool syncMonitor = false)
    {
        NavigationService = navigationService;
        SettingsService = settingsService;
        _syncMonitor = syncMonitor;

        // IsInitialized is set only after InitializeAsync completes, so it stays false if
        // initialization throws.
        InitializeAsyncCommand = new AsyncRelayCommand(async () =>
        {
            await InitializeAsync();
            IsInitialized = true;
        }, AsyncRelayCommandOptions.FlowExceptionsToTaskScheduler);
    }

    /// <summary>
    /// Copies the incoming parameters into this view model's own dictionary, replacing any earlier
    /// ones, then empties the caller's dictionary so the same parameters are consumed only once.
    /// </summary>
    public virtual void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        _queryParams.Clear();

        if (query.Count > 0)
        {
            foreach (var pair in query)
            {
                _queryParams[pair.Key] = pair.Value;
            }

            query.Clear();
        }
    }

    public Dictionary<string, object?> QueryParams => _queryParams;

    public virtual Task InitializeAsync()
    {
        _isAppeared = true;

        if (_syncMonitor)
        {
            // Ticks every 100 ms on a pool thread, rotating only while _syncIsStarted is true, and
            // exits once DisappearAsync clears _isAppeared.
            Task.Run(() =>
            {
                while (_isAppeared)
                {
                    if (!_isAppeared)
                        return;

                    if (_syncIsStarted)
                        IncrementSyncRotate();

                    Task.Delay(100).Wait();
                }
            });
        }

        QueryParams.Clear();
        return Task.CompletedTask;
    }

    public virtual Task DisappearAsync()
    {
        _isAppeared = false;
        return Task.CompletedTask;
    }

    public virtual void ScrolledTo(string? token, int firstPos, int lastPos)
    {
        //do nothing
    }

    /// <summary>
    /// Setting a non-blank message schedules it to be cleared after 2 seconds, but only if no other
    /// message has replaced it meanwhile; the clear sets null on the main thread, and because null
    /// is blank it schedules nothing further.
    /// </summary>
    public string AlertMessage
    {
        get => _alertMessage;
        set
        {
            _alertMessage = value;
            OnPropertyChanged();
            if (!string.IsNullOrWhiteSpace(value))
            {
                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    if (_alertMessage == value)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            AlertMessage = null;
                        });
                    }
                });
            }
        }
    }

    public string TopMessage
    {
        get => _topMessage;
        // Same as AlertMessage with a 3 second lifetime; the clear is set on the main thread.
        set
        {
            _topMessage = value;
            OnPropertyChanged();
            if (!string.IsNullOrWhiteSpace(value))
            {
                Task.Run(async () =>
                {
                    await Task.Delay(3000);
                    if (_topMessage == value)
                    {
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            TopMessage = null;
                        });
                    }
                });
            }
        }
    }

    /// <summary>
    /// Queues an action and starts one background worker if none is running; the worker runs queued
    /// actions one at a time in order and stops when the queue is empty.
    /// </summary>
    protected void RunWork(Action action)
    {
        lock (_worksLocker)
        {
            _works.Enqueue(action);
            // Enqueueing and the worker's empty check share the lock, so an action queued just as
            // the worker stops either gets dequeued or starts a new worker.
            if (_workerStarted)
                return;

            _workerStarted = true;
        }

        Task.Run(() =>
        {
            while (true)
            {
                Action work = null;
                lock (_worksLocker)
                {
                    if (!_works.TryDequeue(out work))
                    {
                        _workerStarted = false;
                        break;
                    }
                }

                // Exceptions are swallowed so one failing action does not stop the rest of the
                // queue.
                try
                {
                    work();
                }
                catch
                {
                }
            }
        });
    }

    /// <summary>
    /// Steps the angle by -30 degrees and wraps below zero: 0 becomes -30, which is replaced by
    /// 330, so the angle cycles 330, 300, ..., 0; the new value is set on the main thread.
    /// </summary>
    protected void IncrementSyncRotate()
    {
        var degree = SyncRotate;
        degree -= 30;
        if (degree < -1)
            degree = 330;
        MainThread.BeginInvokeOnMainThread(() => { SyncRotate = degree; });
    }

    [RelayCommand]
    private void GoToRoute(string route)
    {
        NavigationService.NavigateTo(route);
    }

    [RelayCommand]
    private void Back()
    {
        NavigationService.Pop();
    }

    public void NavigateTo(string route, params object?[] parameters)
    {
        NavigationService.NavigateTo(route, parameters);
    }

    /// <summary>
    /// Without a parameter the login route gets NeedReg=ok; otherwise the parameter is appended
    /// as-is after '?', so it must already be in key=value form.
    /// </summary>
    public void GoToLogin(string parameter = null)
    {
        if (parameter == null)
            NavigationService.NavigateTo($"//Login?NeedReg=ok");
        else
            NavigationService.NavigateTo($"//Login?{parameter}");
    }

    public void GoBack(params object[] parameters)
    {
        NavigationService.Pop(parameters);
    }

    public async Task<string?> DisplayPromptAsync(string title, string? message, string? accept = "OK",
        string? cancel = "Cancel", string? placeholder = null, int maxLength = -1, Keyboard? keyboard = null,
        string? initialValue = "")
    {
        // Returns null when no main page exists; otherwise shows the prompt on the main thread and
        // returns the entered text.
        var mainPage = Application.Current.MainPage;
        if (mainPage is null)
            return null;
        return await MainThread.InvokeOnMainThreadAsync<string?>(async () =>
        {
            return await mainPage.DisplayPromptAsync(title, message,
                accept, cancel, placeholder, maxLength, keyboard, initialValue);
        });
    }
    /// <summary>
    /// Fire-and-forget: the alert is queued on the main thread and this returns before it is
    /// dismissed; nothing is shown when there is no main page.
    /// </summary>
    public void DisplayAlert(string title, string? message, string? cancel = "OK")
    {
        var mainPage = Application.Current.MainPage;
        if (mainPage is null)
            return;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await mainPage.DisplayAlert(title, message, cancel);
        });
    }
}
