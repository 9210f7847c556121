using Xamarin.Forms;

namespace PriviLia.Effects
{
    /// <summary>
    /// Centres a button's text; resolved by the platform's effect of the same name.
    /// </summary>
    public class CenteredButtonEffect : RoutingEffect
    {
        public CenteredButtonEffect() : base("PriviLia.CenteredButtonEffect")
        {
        }
    }
}
