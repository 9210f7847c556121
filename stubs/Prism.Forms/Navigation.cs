// Stand-in for Prism.Forms (not served): navigation by name over the registered pages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Ioc;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Prism.Navigation
{
    public interface INavigationParameters
    {
        /// <summary>The value under key, or null when there is none.</summary>
        object this[string key] { get; }

        bool ContainsKey(string key);

        void Add(string key, object value);
    }

    public class NavigationParameters : INavigationParameters, IEnumerable<KeyValuePair<string, object>>
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string key] => values.TryGetValue(key, out var value) ? value : null;

        public bool ContainsKey(string key)
        {
            return values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public interface INavigationResult
    {
        bool Success { get; }

        Exception Exception { get; }

        /// <summary>The parameters the navigation was given.</summary>
        INavigationParameters Parameters { get; }
    }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);

        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationAware : INavigatedAware
    {
    }

    /// <summary>Called once on a new page's view model, before the page is shown.</summary>
    public interface IInitialize
    {
        void Initialize(INavigationParameters parameters);
    }

    /// <summary>Called when the page leaves the navigation stacks for good.</summary>
    public interface IDestructible
    {
        void Destroy();
    }

    public interface INavigationService
    {
        /// <summary>
        /// "/A/B" replaces the application's main page with A holding B; "A" goes from the page of this
        /// service: pushed on its NavigationPage, modal when asked or when there is none, popup pages on
        /// the popup stack.
        /// </summary>
        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);

        /// <summary>Leaves the top popup, else the page of this service; the page returned to gets the parameters.</summary>
        Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);
    }

    sealed class NavigationResult : INavigationResult
    {
        public bool Success { get; set; }

        public Exception Exception { get; set; }

        public INavigationParameters Parameters { get; set; }
    }

    /// <summary>
    /// The navigation service of one page (or of the application when page is null, which then goes
    /// from the page on top). Navigations by a service call the life cycle of the view models
    /// themselves; pops done by the device (back) are followed through NavigationPage.Popped,
    /// Application.ModalPopped and the popup stack's Popped.
    /// </summary>
    sealed class PageNavigationService : INavigationService
    {
        internal static readonly Dictionary<string, Type> Pages = new Dictionary<string, Type>();
        internal static IContainerProvider Container;
        internal static IPopupNavigation Popups;

        /// <summary>Above zero while a service navigates: the pops it makes are not the device's.</summary>
        static int busy;

        readonly Page page;

        internal PageNavigationService(Page page)
        {
            this.page = page;
        }

        public async Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            parameters = parameters ?? new NavigationParameters();
            busy++;
            try
            {
                var from = page ?? Top(true);
                var pages = name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(CreatePage).ToList();
                foreach (var created in pages)
                {
                    Each<IInitialize>(created, i => i.Initialize(parameters));
                }

                // A NavigationPage holds the pages named after it.
                var first = pages[0];
                var rest = pages.Skip(1).ToList();
                if (first is NavigationPage navigationPage)
                {
                    foreach (var child in rest)
                    {
                        await navigationPage.PushAsync(child, false);
                    }
                    rest.Clear();
                }

                var app = Application.Current;
                var absolute = name.StartsWith("/") || app.MainPage == null;
                var old = absolute ? Roots() : null;
                if (absolute)
                {
                    while (app.MainPage?.Navigation.ModalStack.Count > 0)
                    {
                        await app.MainPage.Navigation.PopModalAsync(false);
                    }
                    if (Popups != null)
                    {
                        await Popups.PopAllAsync(false);
                    }
                    app.MainPage = first;
                }
                else
                {
                    await Place(page is PopupPage || page == null ? Top(false) : page, first, useModalNavigation, animated);
                }
                var previous = first;
                foreach (var next in rest)
                {
                    await Place(previous, next, null, animated);
                    previous = next;
                }

                Each<INavigatedAware>(from, a => a.OnNavigatedFrom(parameters));
                if (absolute)
                {
                    // The pages replaced leave before the new ones become active.
                    foreach (var root in Enumerable.Reverse(old))
                    {
                        Destroy(root);
                    }
                }
                foreach (var created in pages.OfType<NavigationPage>())
                {
                    Attach(created);
                }
                Each<INavigatedAware>(Shown(pages.Last()), a => a.OnNavigatedTo(parameters));
                return new NavigationResult { Success = true, Parameters = parameters };
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Navigation to '{name}' failed: {e.Message}");
                return new NavigationResult { Exception = e, Parameters = parameters };
            }
            finally
            {
                busy--;
            }
        }

        public async Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            parameters = parameters ?? new NavigationParameters();
            busy++;
            try
            {
                // A popup on top is left first, whichever page this service belongs to.
                var current = Popups?.PopupStack.LastOrDefault() ?? page ?? Top(false);
                var main = Application.Current.MainPage;
                Page popped, to;
                if (current is PopupPage)
                {
                    popped = current;
                    await Popups.PopAsync(animated);
                    to = Top(true);
                }
                else if (useModalNavigation != true && current?.Parent is NavigationPage navigationPage && navigationPage.StackDepth > 1)
                {
                    popped = await navigationPage.PopAsync(animated);
                    to = navigationPage.CurrentPage;
                }
                else if (current != null && main.Navigation.ModalStack.Contains(current.Parent as NavigationPage ?? current))
                {
                    popped = await main.Navigation.PopModalAsync(animated);
                    to = Top(false);
                }
                else
                {
                    throw new InvalidOperationException("There is no page to go back to.");
                }
                Returned(popped, to, parameters);
                return new NavigationResult { Success = true, Parameters = parameters };
            }
            catch (Exception e)
            {
                return new NavigationResult { Exception = e, Parameters = parameters };
            }
            finally
            {
                busy--;
            }
        }

        /// <summary>Gives the page the view model named after it (Views.XPage: ViewModels.XPageViewModel), built by the container.</summary>
        internal static void Autowire(Page page)
        {
            var type = page.GetType();
            var viewModelType = type.Assembly.GetType(type.FullName.Replace(".Views.", ".ViewModels.") + "ViewModel");
            if (viewModelType != null)
            {
                page.BindingContext = Container.Resolve(viewModelType, (typeof(INavigationService), new PageNavigationService(page)));
            }
        }

        /// <summary>Follows pops the device makes; the application calls it for modal pages.</summary>
        internal static void DevicePopped(Page popped, Page to)
        {
            if (busy == 0)
            {
                Returned(popped, to, new NavigationParameters());
            }
        }

        internal static Page Top(bool popups)
        {
            var popupStack = Popups?.PopupStack;
            if (popups && popupStack?.Count > 0)
            {
                return popupStack[popupStack.Count - 1];
            }
            var main = Application.Current?.MainPage;
            var modals = main?.Navigation.ModalStack;
            return Shown(modals?.Count > 0 ? modals[modals.Count - 1] : main);
        }

        static Page CreatePage(string name)
        {
            if (!Pages.TryGetValue(name, out var type))
            {
                throw new KeyNotFoundException($"No page is registered for navigation as '{name}'.");
            }
            var page = (Page)Activator.CreateInstance(type);
            if (page.BindingContext == null)
            {
                Autowire(page);
            }
            return page;
        }

        static async Task Place(Page from, Page page, bool? useModalNavigation, bool animated)
        {
            if (page is PopupPage popup)
            {
                await (Popups ?? throw new InvalidOperationException("Popup navigation is not registered.")).PushAsync(popup, animated);
            }
            else if (useModalNavigation != true && from?.Parent is NavigationPage navigationPage)
            {
                await navigationPage.PushAsync(page, animated);
            }
            else
            {
                await Application.Current.MainPage.Navigation.PushModalAsync(page, animated);
            }
        }

        /// <summary>IsActive follows the current page; the device's pops reach the view models.</summary>
        static void Attach(NavigationPage navigationPage)
        {
            navigationPage.PropertyChanging += (s, e) =>
            {
                if (e.PropertyName == nameof(NavigationPage.CurrentPage))
                {
                    Each<IActiveAware>(navigationPage.CurrentPage, a => a.IsActive = false);
                }
            };
            navigationPage.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(NavigationPage.CurrentPage))
                {
                    Each<IActiveAware>(navigationPage.CurrentPage, a => a.IsActive = true);
                }
            };
            navigationPage.Popped += (s, e) => DevicePopped(e.Page, navigationPage.CurrentPage);
            Each<IActiveAware>(navigationPage.CurrentPage, a => a.IsActive = true);
        }

        static void Returned(Page popped, Page to, INavigationParameters parameters)
        {
            Each<INavigatedAware>(Shown(popped), a => a.OnNavigatedFrom(parameters));
            Each<INavigatedAware>(to, a => a.OnNavigatedTo(parameters));
            Destroy(popped);
        }

        static void Destroy(Page page)
        {
            if (page is NavigationPage navigationPage)
            {
                Each<IActiveAware>(navigationPage.CurrentPage, a => a.IsActive = false);
                foreach (var child in navigationPage.Pages.Reverse())
                {
                    Destroy(child);
                }
            }
            Each<IDestructible>(page, d => d.Destroy());
        }

        /// <summary>The main page, the modal pages and the popups, the top one last.</summary>
        static List<Page> Roots()
        {
            var main = Application.Current.MainPage;
            var roots = new List<Page>();
            if (main != null)
            {
                roots.Add(main);
                roots.AddRange(main.Navigation.ModalStack);
            }
            roots.AddRange(Popups?.PopupStack ?? new PopupPage[0]);
            return roots;
        }

        static Page Shown(Page page)
        {
            return page is NavigationPage navigationPage ? navigationPage.CurrentPage : page;
        }

        /// <summary>Runs the action on the page and on its view model where they implement T.</summary>
        static void Each<T>(Page page, Action<T> action) where T : class
        {
            if (page is T view)
            {
                action(view);
            }
            if (page?.BindingContext is T viewModel && !ReferenceEquals(viewModel, page))
            {
                action(viewModel);
            }
        }
    }
}
