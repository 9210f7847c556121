using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FastAuthSDK.Models;

namespace PriviLia.Droid
{
    /// <summary>
    /// Synchronous registration through the bound IxranixService, shared by the service, its binder
    /// and the connection that holds the binder. The caller's thread blocks until it is done.
    /// </summary>
    interface IIxranixService
    {
        IList<License> Register(string serverUrl, string username, string password, Func<string, Task<string>> getFCMTokenAsync);
    }
}
