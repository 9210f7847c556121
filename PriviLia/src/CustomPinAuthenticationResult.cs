/*
 * Four outcomes passed to ILoginService.OnCustomPinAuthenticationAsync after a PIN attempt.
 */
namespace PriviLia;

public enum CustomPinAuthenticationResult
{
    AuthenticatedWithApplicationPIN,
    AuthenticatedWithNative,
    Locked,
    NotAuthenticated
}
