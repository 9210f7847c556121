// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android, Forms.Init): the
// platform services on the device's main loop, the modal stack, pages appearing and disappearing
// as they come on screen, alerts and action sheets shown as device prompts, the back key, app links
// and the application's life cycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        [Obsolete("Context is obsolete as of version 2.5. Please use a local context instead.")]
        public static Context Context { get; private set; }

        static bool initialized;

        public static void Init(Context activity, Bundle bundle)
        {
#pragma warning disable CS0618
            Context = activity;
#pragma warning restore CS0618
            if (initialized) return;
            initialized = true;
            LoadReferences(activity.GetType().Assembly, new HashSet<string>());
            Device.PlatformServices = new PlatformServices();
            Device.Info = new ScreenInfo();
            // The idiom is always Phone in this stub, whereas Xamarin.Forms on Android picks
            // Tablet or Phone from the screen's smallest width.
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlags(new string[0]);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            DependencyService.Register<IDeserializer, PropertyStore>();
            // No attribute types are passed, so this stub registers no renderers or handlers,
            // whereas Xamarin.Forms' Init registers the ones exported with its export attributes.
            Registrar.RegisterAll(new Type[0]);
            FormsScreen.ShowDialogs();
        }

        /// <summary>Loads the app's assemblies so that their [assembly: Dependency] and effects are found.</summary>
        static void LoadReferences(Assembly assembly, HashSet<string> seen)
        {
            foreach (var name in assembly.GetReferencedAssemblies())
            {
                if (name.Name.StartsWith("System") || name.Name.StartsWith("Microsoft") || !seen.Add(name.Name)) continue;
                try
                {
                    LoadReferences(Assembly.Load(name), seen);
                }
                catch (IOException)
                {
                }
            }
        }

        sealed class PlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !MainLoop.IsMainThread;

            public string RuntimePlatform => Device.Android;

            /// <summary>
            /// This is always Light in this stub, whereas Xamarin.Forms on Android follows the
            /// device's night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

            public Ticker CreateTicker() => new LoopTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

            /// <summary>The sizes of Android's named text sizes, in dp.</summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
            {
                NamedSize.Micro => 10,
                NamedSize.Small => 14,
                NamedSize.Medium => 17,
                NamedSize.Large => 22,
                NamedSize.Body => 16,
                NamedSize.Caption => 12,
                NamedSize.Header => 96,
                NamedSize.Subtitle => 16,
                NamedSize.Title => 24,
                _ => 14,
            };

            /// <summary>
            /// This is always Color.Default in this stub, whereas Xamarin.Forms on Android looks
            /// the name up among Android's system colors.
            /// </summary>
            public Color GetNamedColor(string name) => Color.Default;

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
                }
            }

            /// <summary>
            /// This throws in this stub, whereas Xamarin.Forms on Android returns the app's
            /// isolated storage.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on the stand-in device");

            public void OpenUriAction(Uri uri) => AndroidDevice.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri.OriginalString)), null, 0);

            public void StartTimer(TimeSpan interval, Func<bool> callback) => MainLoop.StartTimer(interval, callback);

            public void QuitApplication() => AndroidDevice.Finish();

            /// <summary>Nothing is drawn, so views have no native size.</summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        }

        /// <summary>Animation frames every 16 ms on the main loop.</summary>
        sealed class LoopTicker : Ticker
        {
            Timer timer;

            /// <summary>
            /// Frames come from a fixed 16 ms timer in this stub, whereas Xamarin.Forms on Android
            /// times them with the display's frame callbacks.
            /// </summary>
            protected override void EnableTimer() => timer = new Timer(_ => MainLoop.Post(() => SendSignals()), null, 16, 16);

            protected override void DisableTimer()
            {
                timer?.Dispose();
                timer = null;
            }
        }

        /// <summary>A current phone: 1080 x 2400 pixels at 2.625 pixels per dp.</summary>
        sealed class ScreenInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 2400);

            public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 2400 / ScalingFactor);

            public override double ScalingFactor => 2.625;
        }

        sealed class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// This is an empty dictionary in this stub, whereas Xamarin.Forms on Android fills it
            /// with the styles behind Device.Styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        /// <summary>Application.Properties kept in the data folder as the Android platform keeps them; failures are ignored as there.</summary>
        sealed class PropertyStore : IDeserializer
        {
            static string FilePath => Path.Combine(DeviceScreen.DataFolder ?? ".", "PropertyStore.forms");

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                try
                {
                    using (var stream = File.OpenRead(FilePath))
                    {
                        var serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
                        return Task.FromResult((IDictionary<string, object>)serializer.ReadObject(stream));
                    }
                }
                catch (Exception e) when (e is IOException || e is SerializationException)
                {
                    return Task.FromResult<IDictionary<string, object>>(null);
                }
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                try
                {
                    using (var stream = new MemoryStream())
                    {
                        new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(stream, new Dictionary<string, object>(properties));
                        File.WriteAllBytes(FilePath, stream.ToArray());
                    }
                }
                catch (Exception e) when (e is IOException || e is SerializationException || e is InvalidDataContractException)
                {
                }
                return Task.CompletedTask;
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        bool started;

        /// <summary>
        /// These are stored but never read in this stub, whereas Xamarin.Forms inflates these
        /// layouts for the tab bar and the toolbar.
        /// </summary>
        public static int TabLayoutResource { get; set; }

        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            FormsScreen.Load(application);
            CheckForAppLink(Intent);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (started)
            {
                FormsScreen.App?.SendResume();
            }
            else
            {
                FormsScreen.App?.SendStart();
            }
            started = true;
        }

        protected override void OnStop()
        {
            base.OnStop();
            FormsScreen.App?.SendSleep();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            CheckForAppLink(intent);
        }

        public override void OnBackPressed()
        {
            if (!FormsScreen.SendBackButtonPressed()) base.OnBackPressed();
        }

        static void CheckForAppLink(Intent intent)
        {
            if (intent?.Action == Intent.ActionView && !string.IsNullOrWhiteSpace(intent.DataString))
            {
                FormsScreen.App?.SendOnAppLinkRequestReceived(new Uri(intent.DataString));
            }
        }
    }
}

namespace Android.StandIn
{
    using Xamarin.Forms;

    /// <summary>What Xamarin.Forms shows on the device: the pages on screen, popups above them and the modal stack.</summary>
    public static class FormsScreen
    {
        static readonly object subscriber = new object();
        static readonly List<Page> modals = new List<Page>();
        static List<Page> onScreen = new List<Page>();

        public static Application App { get; private set; }

        public static IReadOnlyList<Page> ModalStack
        {
            get { lock (modals) return modals.ToArray(); }
        }

        /// <summary>The page the user sees below any popups: the innermost current page of the top modal or the main page.</summary>
        public static Page CurrentPage => Chain(Root).LastOrDefault();

        static Page Root => ModalStack.LastOrDefault() ?? App?.MainPage;

        /// <summary>The popup pages of Rg.Plugins.Popup's stack, the topmost last.</summary>
        public static IReadOnlyList<Page> Popups
        {
            get
            {
                var stack = PopupNavigation?.PropertyType.GetProperty("PopupStack")?.GetValue(PopupNavigation.GetValue(null)) as IEnumerable;
                return stack?.OfType<Page>().ToList() ?? new List<Page>();
            }
        }

        static PropertyInfo PopupNavigation => Type.GetType("Rg.Plugins.Popup.Services.PopupNavigation, Rg.Plugins.Popup")?.GetProperty("Instance");

        /// <summary>Shows the application; a new activity's application replaces the one before, modal pages included.</summary>
        internal static void Load(Application application)
        {
            if (App == null) MainLoop.WorkDone += () => Refresh();
            lock (modals) modals.Clear();
            App = application;
            application.NavigationProxy.Inner = new ModalNavigation();
            application.PropertyChanged += (s, e) =>
            {
                // A new main page replaces the whole screen, modal pages included.
                if (e.PropertyName == nameof(Application.MainPage) && s == App)
                {
                    lock (modals) modals.Clear();
                }
            };
        }

        static IEnumerable<Page> Chain(Page page)
        {
            while (page != null)
            {
                yield return page;
                page = page is IPageContainer<Page> container ? container.CurrentPage : page is FlyoutPage flyout ? flyout.Detail : null;
            }
        }

        /// <summary>
        /// Brings Xamarin.Forms up to date with the screen (on the main loop): pages on screen are platform
        /// enabled, pages that left it get Disappearing, pages that came on it get Appearing. True when something changed.
        /// </summary>
        public static bool Refresh()
        {
            if (App == null || AndroidDevice.State == AppState.Ended) return false;
            var pages = Chain(App.MainPage).Concat(ModalStack.SelectMany(Chain)).Concat(Popups).ToList();
            foreach (var page in pages.Concat(pages.OfType<NavigationPage>().SelectMany(n => n.Pages)))
            {
                page.IsPlatformEnabled = true;
            }
            var now = Chain(Root).Concat(Popups).ToList();
            var gone = onScreen.Where(p => !now.Contains(p)).Reverse().ToList();
            var come = now.Where(p => !onScreen.Contains(p)).ToList();
            onScreen = now;
            foreach (var page in gone)
            {
                page.SendDisappearing();
            }
            foreach (var page in come)
            {
                page.SendAppearing();
            }
            return gone.Count + come.Count > 0;
        }

        /// <summary>The back key: the top popup, else the top modal page or the main page (a navigation page pops).</summary>
        internal static bool SendBackButtonPressed()
        {
            var popup = Popups.LastOrDefault();
            if (popup != null)
            {
                if (!popup.SendBackButtonPressed())
                {
                    PopupNavigation.PropertyType.GetMethod("PopAsync", new[] { typeof(bool) })?.Invoke(PopupNavigation.GetValue(null), new object[] { true });
                }
                return true;
            }
            return Root?.SendBackButtonPressed() ?? false;
        }

        /// <summary>Alerts and action sheets of pages are shown as device prompts and answered there.</summary>
        internal static void ShowDialogs()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, "Xamarin.SendAlert", async (page, args) =>
            {
                var buttons = new[] { args.Accept, args.Cancel }.Where(b => b != null).ToArray();
                var answer = await DeviceScreen.ShowPromptAsync(args.Title, args.Message, buttons);
                args.SetResult(answer != null && answer == args.Accept);
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, "Xamarin.ShowActionSheet", async (page, args) =>
            {
                var buttons = new[] { args.Destruction }.Concat(args.Buttons ?? new string[0]).Append(args.Cancel).Where(b => b != null).ToArray();
                args.SetResult(await DeviceScreen.ShowPromptAsync(args.Title, null, buttons));
            });
        }

        /// <summary>The platform's side of Application.NavigationProxy: the modal stack.</summary>
        sealed class ModalNavigation : INavigation
        {
            public IReadOnlyList<Page> ModalStack => FormsScreen.ModalStack;

            public IReadOnlyList<Page> NavigationStack => new List<Page>();

            public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

            /// <summary>
            /// The animated flag is ignored in this stub, and the push completes at once, whereas
            /// Xamarin.Forms animates the page in when the flag is true.
            /// </summary>
            public Task PushModalAsync(Page modal, bool animated)
            {
                lock (modals) modals.Add(modal);
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            public Task<Page> PopModalAsync(bool animated)
            {
                lock (modals)
                {
                    var modal = modals.LastOrDefault();
                    if (modal != null) modals.RemoveAt(modals.Count - 1);
                    return Task.FromResult(modal);
                }
            }

            public Task PushAsync(Page page) => PushAsync(page, true);

            public Task PushAsync(Page page, bool animated) => throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");

            public Task<Page> PopAsync() => PopAsync(true);

            public Task<Page> PopAsync(bool animated) => throw new InvalidOperationException("PopAsync is not supported globally on Android, please use a NavigationPage.");

            public Task PopToRootAsync() => PopToRootAsync(true);

            public Task PopToRootAsync(bool animated) => throw new InvalidOperationException("PopToRootAsync is not supported globally on Android, please use a NavigationPage.");

            public void InsertPageBefore(Page page, Page before) => throw new InvalidOperationException("InsertPageBefore is not supported globally on Android, please use a NavigationPage.");

            public void RemovePage(Page page) => throw new InvalidOperationException("RemovePage is not supported globally on Android, please use a NavigationPage.");
        }
    }
}
