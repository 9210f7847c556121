/*
 * Toggles a password field's visibility flag each time its ImageButton trigger fires, and swaps
 * the button's image between two icon names. All three properties raise PropertyChanged only when
 * the value really changes, so bindings can follow HidePassword.
 */
namespace PriviLia.Controls;

using System;
using System.ComponentModel;
using Xamarin.Forms;

internal class ShowPasswordTriggerAction : TriggerAction<ImageButton>, INotifyPropertyChanged
{
    public string? ShowIcon
    {
        get => showIcon;
        set
        {
            if (string.Equals(showIcon, value, StringComparison.Ordinal)) return;

            showIcon = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowIcon)));
        }
    }

    public string? HideIcon
    {
        get => hideIcon;
        set
        {
            if (string.Equals(hideIcon, value, StringComparison.Ordinal)) return;

            hideIcon = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideIcon)));
        }
    }

    public bool HidePassword
    {
        get => _hidePassword;
        set
        {
            if (_hidePassword != value)
            {
                _hidePassword = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HidePassword)));
            }
        }
    }

    protected override void Invoke(ImageButton sender)
    {
        // The icon is set before the flag flips. Starting from true, the first call shows ShowIcon
        // and sets HidePassword to false; the next call shows HideIcon and sets it back to true.
        sender.Source = HidePassword ? (ImageSource)ShowIcon : HideIcon;
        HidePassword = !HidePassword;
    }

    /// <summary>
    /// Starts true, so the password begins hidden.
    /// </summary>
    private bool _hidePassword = true;
    private string? showIcon;
    private string? hideIcon;
    public event PropertyChangedEventHandler? PropertyChanged;
}
