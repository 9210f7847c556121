using Xamarin.Forms;

namespace PriviLia.Effects
{
    /// <summary>
    /// Lets a button's text wrap over several lines; resolved by the platform's effect of the same name.
    /// </summary>
    public class MultilineButtonEffect : RoutingEffect
    {
        public MultilineButtonEffect() : base("PriviLia.MultilineButtonEffect")
        {
        }
    }
}
