/*
 * Shows the FAQ page and passes each tapped list row to its view model's question command, then
 * clears the list selection.
 */
using PriviLia.Models;
using PriviLia.Services;
using PriviLia.ViewModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PriviLia.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FAQPage : ContentPage
    {
        public FAQPage()
        {
            InitializeComponent();
            Title = AppResources.FAQ_TITLE;
        }

        void OnItemTapped(object sender, ItemTappedEventArgs args)
        {
            // Both casts assume the BindingContext is a FAQPageViewModel and every list item is an
            // ApplicationInfo; anything else throws InvalidCastException.
            var viewModel = (FAQPageViewModel)BindingContext;
            viewModel.QuestionSelectedCommand.Execute((ApplicationInfo)args.Item);

            // Manually deselect item
            ((ListView)sender).SelectedItem = null;
        }
    }

}
