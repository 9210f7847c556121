/*
 * A list cell that adds a bindable SelectedBackgroundColor, stored through the bindable-property
 * system and defaulting to Color.Default.
 */
using Xamarin.Forms;

namespace PriviLia.UIComponents
{
	public class ExtendedViewCell : ViewCell
	{
		public static readonly BindableProperty SelectedBackgroundColorProperty =
		  BindableProperty.Create("SelectedBackgroundColor", typeof(Color), typeof(ExtendedViewCell), Color.Default);

		public Color SelectedBackgroundColor
		{
			get { return (Color)GetValue(SelectedBackgroundColorProperty); }
			set
			{
				// An equal value returns early, so no change notification is raised twice.
				if (SelectedBackgroundColor == value) return;
				SetValue(SelectedBackgroundColorProperty, value);
				OnPropertyChanged(nameof(SelectedBackgroundColor));
			}
		}
	}
}
