/*
 * Runs a bound Android service whose binder lets clients call registration in-process. OnBind
 * hands out a binder holding the service, and the connection keeps that binder once Android
 * reports it. Register calls pass from the connection to the binder, then to the service, which
 * blocks on the FastAuthSDK registration. Until a binder of this type arrives, the connection's
 * Register returns null.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using FastAuthSDK;
using FastAuthSDK.Models;
using Java.Lang;
using System.Collections.Generic;

namespace PriviLia.Droid
{
    [Service(Name = "com.mivenix.IxranixService")]
    class IxranixService : Service, IIxranixService
    {
		static readonly string TAG = typeof(IxranixService).ToString();

		public IBinder Binder { get; private set; }

		public override IBinder OnBind(Intent intent)
		{
			// Each bind builds a fresh binder and overwrites the previous one in Binder.
			Binder = new IxranixServiceBinder(this);
			return Binder;
		}

		public IList<License> Register(string serverUrl, string username, string password, Func<string, System.Threading.Tasks.Task<string>> getFCMTokenAsync)
		{
			// Blocks the calling thread until registration completes; GetResult rethrows the
			// task's own exception rather than an AggregateException.
			return CrossFastAuthSDK.Current.RegisterAsync(serverUrl, username, password, getFCMTokenAsync).GetAwaiter()
				.GetResult();
		}
	}

	class IxranixServiceBinder : Binder, IIxranixService
	{
		public IxranixService Service { get; private set; }

		public IxranixServiceBinder(IxranixService service)
		{
			Service = service;
		}

		public IList<License> Register(string serverUrl, string username, string password, Func<string, System.Threading.Tasks.Task<string>> getFCMTokenAsync)
		{
			// Yields null when the binder holds no service.
			return Service?.Register(serverUrl, username, password, getFCMTokenAsync);
		}
	}

	class IxranixServiceConnection : Java.Lang.Object, IServiceConnection, IIxranixService
	{
		public bool IsConnected { get; private set; }
		public IxranixServiceBinder Binder { get; private set; }

		public void OnServiceConnected(ComponentName name, IBinder service)
		{
			// Stays null if the binder is not a IxranixServiceBinder.
			Binder = service as IxranixServiceBinder;
			IsConnected = true;
		}

		public void OnServiceDisconnected(ComponentName name)
		{
			Binder = null;
			IsConnected = false;
		}

		public IList<License> Register(string serverUrl, string username, string password, Func<string, System.Threading.Tasks.Task<string>> getFCMTokenAsync)
		{
			// Returns null before OnServiceConnected or after OnServiceDisconnected, or when the
			// binder was of another type.
			return Binder?.Register(serverUrl, username, password, getFCMTokenAsync);
		}
	}
}
