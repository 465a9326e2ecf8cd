// Stand-in for MAUI's Android-only host classes (MauiApplication, MauiAppCompatActivity) and the
// Android members of Essentials' Platform class. As MAUI does on Android, they build the MauiApp,
// create the window from the App, attach handlers that carry the MauiContext, show the pages Shell
// navigates to, draw their GraphicsViews once on a stand-in canvas, and map the activity lifecycle
// to the window's. Nothing is drawn on a screen: each page shown is printed.
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application, IPlatformApplication
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership)
        {
        }

        protected abstract MauiApp CreateMauiApp();

        public IServiceProvider Services { get; protected set; } = null!;

        public IApplication Application { get; protected set; } = null!;

        public override void OnCreate()
        {
            UiThread.Start();
            DispatcherProvider.SetCurrent(UiThread.Dispatcher.Instance);
            Android.StandIn.Essentials.Install();
#pragma warning disable CS0612, CS0618 // named font sizes still come from this platform service
            DependencyService.Register<IFontNamedSizeService, FontNamedSizes>();
#pragma warning restore CS0612, CS0618
            UiThread.Invoke(() =>
            {
                var mauiApp = CreateMauiApp();
                Services = mauiApp.Services;
                IPlatformApplication.Current = this;
                Application = Services.GetRequiredService<IApplication>();
                ((Element)Application).Handler = new StandInHandler(new MauiContext(Services));
            });
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Activity
    {
        private readonly ConditionalWeakTable<Page, object> _drawn = new();
        private MauiContext? _context;
        private Controls.Window? _window;
        private Page? _shown;
        private bool _stopped;

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            UiThread.Invoke(() =>
            {
                var platformApp = IPlatformApplication.Current!;
                _context = new MauiContext(new DialogServices(platformApp.Services));
                _window = (Controls.Window)platformApp.Application.CreateWindow(new ActivationState(_context));
                _window.Handler = new StandInHandler(_context);
                if (_window.Page is Shell shell)
                {
                    shell.PropertyChanged += (_, e) =>
                    {
                        // The content page of a tab is made when the tab is shown, as Android's
                        // shell renderer makes it; Shell reports Navigated once the page exists.
                        if (e.PropertyName == nameof(Shell.CurrentState) && shell.CurrentPage is null)
                            (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();
                    };
                    shell.Navigated += (_, _) => Show(shell);
                    shell.Handler = new StandInHandler(_context);
                }
                ((IWindow)_window).Created();
            });
        }

        protected override void OnResume()
        {
            base.OnResume();
            UiThread.Invoke(() =>
            {
                if (_stopped)
                {
                    _stopped = false;
                    ((IWindow)_window!).Resumed();
                }
                ((IWindow)_window!).Activated();
            });
        }

        protected override void OnPause()
        {
            UiThread.Invoke(() =>
            {
                ((IWindow)_window!).Deactivated();
                ((IWindow)_window!).Stopped();
                _stopped = true;
            });
            base.OnPause();
        }

        /// <summary>
        /// App links (VIEW intents with data) reach the App as MAUI's Android lifecycle hands them on.
        /// </summary>
        protected override void OnNewIntent(Intent? intent)
        {
            base.OnNewIntent(intent);
            if (intent?.Action == Intent.ActionView && intent.Data is not null)
                UiThread.Post(() => Controls.Application.Current?.SendOnAppLinkRequestReceived(new Uri(intent.Data.ToString())));
        }

        public override void RunOnUiThread(Action action) => UiThread.Post(action);

        /// <summary>
        /// Shows Shell's current page as a screen would: the previous page disappears, the new one
        /// gets a handler, appears and has its GraphicsViews drawn the first time it is shown.
        /// </summary>
        private void Show(Shell shell)
        {
            var page = shell.CurrentPage;
            if (ReferenceEquals(page, _shown))
                return;
            _shown?.SendDisappearing();
            _shown = page;
            if (page is null)
                return;
            page.Handler ??= new StandInHandler(_context!);
            Phone.Print($"page {shell.CurrentState.Location}: {page.GetType().Name}");
            page.SendAppearing();
            if (_drawn.TryAdd(page, true))
            {
                foreach (var view in page.GetVisualTreeDescendants().OfType<GraphicsView>())
                    view.Drawable?.Draw(new StandInCanvas(), new RectF(0, 0, 392, 850));
            }
        }

        /// <summary>
        /// The app's services, plus the user's answers to alerts, action sheets and prompts, which
        /// MAUI asks for as keyed delegates.
        /// </summary>
        private sealed class DialogServices(IServiceProvider services) : IKeyedServiceProvider
        {
            public object? GetService(Type serviceType) => services.GetService(serviceType);

            public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
            {
                "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)Alert,
                "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string?>>)ActionSheet,
                "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string?>>)Prompt,
                _ => (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey)
            };

            public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
                => GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service {serviceType} for key {serviceKey}");

            private static Task<bool> Alert(Page page, AlertArguments args)
            {
                var answer = Phone.NextAnswer();
                var accepted = args.Accept is not null && answer == args.Accept;
                Record(args.Title, args.Message, accepted ? args.Accept : args.Cancel);
                return Task.FromResult(accepted);
            }

            private static Task<string?> ActionSheet(Page page, ActionSheetArguments args)
            {
                var answer = Phone.NextAnswer() ?? args.Cancel;
                Record(args.Title, string.Join(" | ", args.Buttons), answer);
                return Task.FromResult(answer);
            }

            private static Task<string?> Prompt(Page page, PromptArguments args)
            {
                var answer = Phone.NextAnswer();
                Record(args.Title, args.Message, answer ?? args.Cancel);
                return Task.FromResult(answer);
            }

            private static void Record(string? title, string? message, string? answer)
            {
                Phone.Dialogs.Enqueue($"{title}: {message}");
                Phone.Print($"dialog '{title}': {message} -> {answer}");
            }
        }
    }

#pragma warning disable CS0612, CS0618
    /// <summary>
    /// Android's sizes (sp) for the named font sizes.
    /// </summary>
    internal sealed class FontNamedSizes : IFontNamedSizeService
    {
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Caption => 12,
            NamedSize.Header => 96,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            _ => 14
        };
    }
#pragma warning restore CS0612, CS0618

    /// <summary>
    /// Handler with no platform view; it carries the MauiContext, as MAUI's handlers do.
    /// </summary>
    internal sealed class StandInHandler(IMauiContext context) : IViewHandler
    {
        private IElement? _view;

        public object? PlatformView => null;
        public object? ContainerView => null;
        public bool HasContainer { get => false; set { } }
        public IMauiContext? MauiContext => context;
        IElement? IElementHandler.VirtualView => _view;
        IView? IViewHandler.VirtualView => _view as IView;

        public void SetMauiContext(IMauiContext mauiContext)
        {
        }

        public void SetVirtualView(IElement view) => _view = view;
        public void UpdateValue(string property)
        {
        }

        public void Invoke(string command, object? args = null)
        {
        }

        public void DisconnectHandler() => _view = null;
        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
        public void PlatformArrange(Rect frame)
        {
        }
    }
}

namespace Microsoft.Maui.Graphics
{
    /// <summary>
    /// Stand-in canvas: records drawing and measures text with a fixed average glyph width.
    /// </summary>
    public sealed class StandInCanvas() : PictureCanvas(0, 0, 392, 850), ICanvas
    {
        public new SizeF GetStringSize(string value, IFont font, float fontSize)
            => new(value.Length * fontSize * 0.55f, fontSize * 1.2f);

        public new SizeF GetStringSize(string value, IFont font, float fontSize, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment)
            => GetStringSize(value, font, fontSize);
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>
    /// Essentials' Android lifecycle hooks: it would track the current activity and look for web
    /// authentication results, none of which this app uses, so there is nothing to do here.
    /// </summary>
    public static class PlatformAndroidExtensions
    {
        extension(Platform)
        {
            public static void OnResume(Activity? activity)
            {
            }

            public static void OnNewIntent(Intent? intent)
            {
            }
        }
    }
}
