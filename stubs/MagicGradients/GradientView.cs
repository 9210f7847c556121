// Stand-in for MagicGradients (not served): the gradient view types the XAML names; nothing is drawn.
using System.Collections.Generic;
using Xamarin.Forms;

namespace MagicGradients
{
    public class GradientView : View
    {
        public LinearGradient GradientSource { get; set; }
    }

    [ContentProperty(nameof(Stops))]
    public class LinearGradient
    {
        public IList<GradientStop> Stops { get; } = new List<GradientStop>();
    }

    public class GradientStop
    {
        public Color Color { get; set; }
        public float Offset { get; set; }
    }
}
