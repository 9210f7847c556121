/*
 * Login methods returned by ILoginService; each Description repeats its member name.
 */
namespace PriviLia;

using System.ComponentModel;

public enum LoginMethod
{
    [Description("None")]
    None,
    [Description("Native")]
    Native,
    [Description("ApplicationPin")]
    ApplicationPin
}
