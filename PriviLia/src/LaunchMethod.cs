/*
 * Three ways the app can be launched: push, deep link or manual.
 */
namespace PriviLia;

public enum LaunchMethod
{
    PUSH,
    DEEPLINK,
    MANUAL
}
