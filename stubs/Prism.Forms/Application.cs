// Stand-in for Prism.Forms (not served): the application base, its container contract and the page dialogs.
using System;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Prism
{
    /// <summary>
    /// Stands in for the Prism application base and its container contracts: the constructor builds
    /// the container, registers the navigation and dialog services, hooks modal pops made by the
    /// device, lets the platform and then the application register their types, and calls
    /// OnInitialized.
    /// </summary>
    public interface IPlatformInitializer
    {
        void RegisterTypes(IContainerRegistry containerRegistry);
    }

    /// <summary>
    /// Builds the container, lets the platform and then the application register their types, and
    /// calls OnInitialized, all from the constructor.
    /// </summary>
    public abstract class PrismApplicationBase : Application
    {
        protected PrismApplicationBase(IPlatformInitializer platformInitializer)
        {
            var container = CreateContainerExtension();
            Container = container;
            PageNavigationService.Container = container;
            NavigationService = new PageNavigationService(null);
            container.RegisterInstance(typeof(IContainerProvider), container);
            container.RegisterInstance(typeof(INavigationService), NavigationService);
            container.Register(typeof(IPageDialogService), typeof(PageDialogService));
            ModalPopped += (s, e) => PageNavigationService.DevicePopped(e.Modal, PageNavigationService.Top(false));
            platformInitializer?.RegisterTypes(container);
            RegisterTypes(container);
            OnInitialized();
        }

        public IContainerProvider Container { get; }

        /// <summary>Navigates from the page on top.</summary>
        public INavigationService NavigationService { get; }

        protected abstract IContainerExtension CreateContainerExtension();

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract void OnInitialized();
    }
}

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        /// <summary>A new TTo each time a TFrom is needed.</summary>
        IContainerRegistry Register(Type from, Type to);

        IContainerRegistry RegisterInstance(Type type, object instance);
    }

    public interface IContainerProvider
    {
        /// <summary>Builds type, taking the given instances for dependencies of their types.</summary>
        object Resolve(Type type, params (Type Type, object Instance)[] parameters);
    }

    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
    }

    public static class ContainerRegistryExtensions
    {
        public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry containerRegistry) where TTo : TFrom
        {
            return containerRegistry.Register(typeof(TFrom), typeof(TTo));
        }

        public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry containerRegistry, T instance)
        {
            return containerRegistry.RegisterInstance(typeof(T), instance);
        }

        /// <summary>The page can be navigated to by its class name.</summary>
        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry containerRegistry) where TView : Page
        {
            // Records the page type under its class name in the navigation table only, unlike
            // Prism, which also registers the view with the container; this container is left
            // untouched.
            PageNavigationService.Pages[typeof(TView).Name] = typeof(TView);
            return containerRegistry;
        }
    }
}

namespace Prism.Plugin.Popups
{
    public static class PopupRegistrationExtensions
    {
        /// <summary>Popup pages navigated to go on the popup stack, and its pops reach their view models.</summary>
        public static IContainerRegistry RegisterPopupNavigationService(this IContainerRegistry containerRegistry)
        {
            if (PageNavigationService.Popups == null)
            {
                PageNavigationService.Popups = PopupNavigation.Instance;
                PopupNavigation.Instance.Popped += (s, e) => PageNavigationService.DevicePopped(e.Page, PageNavigationService.Top(true));
            }
            return containerRegistry.RegisterInstance(typeof(IPopupNavigation), PopupNavigation.Instance);
        }
    }
}

namespace Prism.Services
{
    public interface IPageDialogService
    {
        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);

        Task DisplayAlertAsync(string title, string message, string cancelButton);

        Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons);
    }

    /// <summary>Dialogs shown by the page on top.</summary>
    sealed class PageDialogService : IPageDialogService
    {
        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
        {
            return PageNavigationService.Top(true).DisplayAlert(title, message, acceptButton, cancelButton);
        }

        public Task DisplayAlertAsync(string title, string message, string cancelButton)
        {
            return PageNavigationService.Top(true).DisplayAlert(title, message, cancelButton);
        }

        public Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons)
        {
            return PageNavigationService.Top(true).DisplayActionSheet(title, cancelButton, destroyButton, otherButtons);
        }
    }
}
