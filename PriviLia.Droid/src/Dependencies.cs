using Xamarin.Forms;

// The services the app takes from DependencyService.Get: one instance each for the whole app.
[assembly: Dependency(typeof(PriviLia.Droid.Services.LoginService_Droid))]
[assembly: Dependency(typeof(PriviLia.Droid.Services.SignerService_Droid))]
[assembly: Dependency(typeof(PriviLia.Droid.Services.Localize_Droid))]
[assembly: Dependency(typeof(PriviLia.Droid.Services.CloseApp_Droid))]
[assembly: Dependency(typeof(PriviLia.Droid.Services.Message_Droid))]
[assembly: Dependency(typeof(PriviLia.Droid.Services.FaceAuthImplementation_Droid))]
[assembly: Dependency(typeof(PriviLia.Droid.Services.PasswordAuthImplementation_Droid))]
[assembly: Dependency(typeof(PriviLia.Droid.Services.IxranixService_Droid))]
