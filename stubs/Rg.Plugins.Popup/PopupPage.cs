// Stand-in for Rg.Plugins.Popup (not served): the popup page type and the animation the XAML names.
using Rg.Plugins.Popup.Interfaces.Animations;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Interfaces.Animations
{
    /// <summary>How a popup enters and leaves; nothing is drawn here, so it is only kept.</summary>
    public interface IPopupAnimation
    {
    }
}

namespace Rg.Plugins.Popup.Animations
{
    public class MoveAnimation : IPopupAnimation
    {
    }
}

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>A page shown above the current page while it is on PopupNavigation.Instance.PopupStack.</summary>
    public class PopupPage : ContentPage
    {
        public IPopupAnimation Animation { get; set; }

        public bool CloseWhenBackgroundIsClicked { get; set; } = true;

        /// <summary>Not handled here, so the back key closes the popup: the device pops it off the popup stack.</summary>
        protected override bool OnBackButtonPressed() => false;
    }
}
