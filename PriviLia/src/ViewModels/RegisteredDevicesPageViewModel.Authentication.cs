namespace PriviLia.ViewModels
{
    using FastAuthSDK;
    using FastAuthSDK.Exceptions;
    using FastAuthSDK.Models;
    using System;
    using System.Threading.Tasks;

    public partial class RegisteredDevicesPageViewModel
    {
        /// <summary>
        /// Signs the login request of an opened authentication link.
        /// </summary>
        private async Task HandleAuthenticationLinkAsync(AuthenticationLink authenticationLink)
        {
            await this.AuthenticateAsync(
                allowAnyHTTPSCertificate => this.CallAction(Core.AcceptFastAuthAuthenticationChallengeAsync, authenticationLink.Challenge, allowAnyHTTPSCertificate),
                AppResources.DEEPLINK_AUTHENTICATION_ALLOWED);
        }

        /// <summary>
        /// Runs the signing and tells the user the outcome. A server whose certificate is not
        /// trusted is never signed to: accepting it tries again with the certificate checked, and
        /// that or declining shows the not-completed message.
        /// </summary>
        private async Task AuthenticateAsync(Func<bool, Task<bool>> sign, string allowedMessage)
        {
            try
            {
                bool allowed;
                try
                {
                    allowed = await sign(false);
                }
                catch (InvalidCertificateException)
                {
                    if (!await this._dialogService.DisplayAlertAsync(
                        AppResources.CONNECTION_NOT_SECURE_DIALOG_TITLE,
                        AppResources.CONNECTION_NOT_SECURE_TRANSACTION_CONFIRMATION_DIALOG_BODY,
                        AppResources.CONNECTION_NOT_SECURE_BUTTON_ACCEPT,
                        AppResources.CANCEL_BUTTON))
                    {
                        throw;
                    }

                    allowed = await sign(false);
                }

                if (allowed)
                {
                    await this._dialogService.DisplayAlertAsync(AppResources.SUCCESS_TITLE, allowedMessage, AppResources.MSG_OK);
                }
            }
            catch (Exception e)
            {
                var (title, message) = this.GetErrorMessage(e);
                await this._dialogService.DisplayAlertAsync(title, message, AppResources.MSG_OK);
            }
        }

        public partial class ScannerDelegate
        {
            /// <summary>
            /// Signs the login request of a scanned authentication QR code.
            /// </summary>
            private async Task AuthenticateAsync(AuthenticationChallenge challenge)
            {
                await this.registeredDevicesPageViewModel.AuthenticateAsync(
                    allowAnyHTTPSCertificate => this.CallAction(Core.AcceptFastAuthAuthenticationChallengeAsync, challenge, allowAnyHTTPSCertificate),
                    AppResources.AUTHENTICATION_ALLOWED);
            }
        }
    }
}
