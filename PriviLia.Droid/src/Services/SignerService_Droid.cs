using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FastAuthSDK;
using FastAuthSDK.Models;
using Prism.Navigation;
using PriviLia.Services;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;

namespace PriviLia.Droid.Services
{
    /// <summary>
    /// Shows each pending request on its signature screen and signs the answer given there. A
    /// request stays pending from SignAsync until it is answered, fails, or its screen cannot open.
    /// </summary>
    public class SignerService_Droid : ISignerService
    {
        private class Signature
        {
            public readonly TaskCompletionSource<SignResult> Result = new TaskCompletionSource<SignResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            public INavigationService NavigationService;
            public PopupPage Page;
            public bool Answering;
        }

        private readonly Dictionary<PendingFastAuth, Signature> _signatures = new Dictionary<PendingFastAuth, Signature>();

        public INavigationService NavigationService { get; set; }

        public bool SignInProgress => _signatures.Count > 0;

        public bool IsPending(PendingFastAuth pendingFastAuth)
        {
            return _signatures.ContainsKey(pendingFastAuth);
        }

        /// <summary>
        /// Opens the access popup for a login request and the transaction popup otherwise, and
        /// completes when the request is answered. A request already on screen is not shown twice.
        /// </summary>
        public async Task<SignResult> SignAsync(PendingFastAuth pending)
        {
            if (_signatures.TryGetValue(pending, out var open))
                return await open.Result.Task;

            var signature = new Signature { NavigationService = NavigationService };
            _signatures[pending] = signature;
            var page = pending.Purpose == "AUTHENTICATION" ? "AllowAccessPopUpPage" : "AllowTransactionModalPage";
            var result = await NavigationService.NavigateAsync(page, new NavigationParameters { { "pendingFastAuth", pending } }, true, true);
            if (result.Success)
                signature.Page = PopupNavigation.Instance.PopupStack.LastOrDefault();
            else
                OnSignatureComplete(pending, SignResult.SignatureIgnored);
            return await signature.Result.Task;
        }

        public Task AcceptAsync(PendingFastAuth pending, bool? allowAnyHTTPSCertificate, IList<string> selectedOptions, IList<string> enteredValues, string comment)
        {
            return AnswerAsync(Core.AcceptPendingFastAuthAsync, SignResult.SignatureAccepted, pending, allowAnyHTTPSCertificate, selectedOptions, enteredValues, comment);
        }

        public Task DenyAsync(PendingFastAuth pending, bool? allowAnyHTTPSCertificate, IList<string> selectedOptions, IList<string> enteredValues, string comment)
        {
            return AnswerAsync(Core.DenyPendingFastAuthAsync, SignResult.SignatureRejected, pending, allowAnyHTTPSCertificate, selectedOptions, enteredValues, comment);
        }

        /// <summary>
        /// Closes every signature screen still open; each screen denies its request as it closes.
        /// </summary>
        public void Dismiss()
        {
            foreach (var signature in _signatures.Values.ToList())
                Close(signature);
        }

        public void OnSignatureComplete(PendingFastAuth pending, SignResult result)
        {
            if (!_signatures.TryGetValue(pending, out var signature))
                return;
            _signatures.Remove(pending);
            Close(signature);
            signature.Result.TrySetResult(result);
        }

        public void OnSignatureException(PendingFastAuth pending, Exception exception)
        {
            OnSignatureComplete(pending, SignResult.SignatureException);
        }

        /// <summary>
        /// Signs through the SDK. A request that is no longer pending, or is being answered, is
        /// left alone; an SDK failure ends the request and reaches the caller.
        /// </summary>
        private async Task AnswerAsync(Func<PendingFastAuth, bool?, IList<string>, IList<string>, string, Task> action, SignResult signResult,
            PendingFastAuth pending, bool? allowAnyHTTPSCertificate, IList<string> selectedOptions, IList<string> enteredValues, string comment)
        {
            if (!_signatures.TryGetValue(pending, out var signature) || signature.Answering)
                return;
            signature.Answering = true;
            try
            {
                await action(pending, allowAnyHTTPSCertificate, selectedOptions, enteredValues, comment);
            }
            catch (Exception ex)
            {
                OnSignatureException(pending, ex);
                throw;
            }
            OnSignatureComplete(pending, signResult);
        }

        /// <summary>
        /// Goes back from the screen while it is still the top popup; a screen the user has left
        /// is already gone.
        /// </summary>
        private static void Close(Signature signature)
        {
            if (signature.Page != null && PopupNavigation.Instance.PopupStack.LastOrDefault() == signature.Page)
                signature.NavigationService.GoBackAsync();
        }
    }
}
