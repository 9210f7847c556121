/*
 * Implements the shared registration service on Android by binding to the local bound service at
 * construction. RegisterAsync runs the connection's blocking Register on a thread-pool thread. A
 * static counter tracks calls in flight across instances. Until binding completes, Register yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Content;

using FastAuthSDK.Models;

using PriviLia.Services;

namespace PriviLia.Droid.Services
{
    using IIxranixService = PriviLia.Services.IIxranixService;
    public class IxranixService_Droid : IIxranixService
	{
		public IxranixService_Droid()
		{
			if(serviceConnection == null)
			{
				serviceConnection = new IxranixServiceConnection();
			}

			// The context field initializer runs before this constructor body, so context is
			// already set here.
			Intent serviceIntent = new Intent(context, typeof(IxranixService));
			context.BindService(serviceIntent, serviceConnection, Bind.AutoCreate);
		}
		
		public async Task<IList<License>> RegisterAsync(string serverUrl, string username, string password, Func<string, Task<string>> getFCMTokenAsync)
		{
			return await Task.Run(() =>
			{
				try
				{
					// Static, so the count spans all instances; it is raised and lowered
					// atomically, as concurrent calls run on thread-pool threads.
					System.Threading.Interlocked.Increment(ref registrations);
					return serviceConnection.Register(serverUrl, username, password, getFCMTokenAsync);
				}
				finally
				{
					System.Threading.Interlocked.Decrement(ref registrations);
				}
			});
		}

		/// <summary>
		/// Example: two concurrent calls raise the count to 2; after one finishes it is 1, so this
		/// stays true.
		/// </summary>
		public bool IsRegistrationInProgress => registrations > 0;

		static int registrations;
		readonly Context context = Android.App.Application.Context;
		IxranixServiceConnection serviceConnection;
	}
}
