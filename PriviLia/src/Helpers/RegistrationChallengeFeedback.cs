/*
 * Two ways to give registration challenge feedback: an alert or a toast.
 */
namespace PriviLia.Helpers;

public enum RegistrationChallengeFeedback
{
    ALERT,
    TOAST
}
