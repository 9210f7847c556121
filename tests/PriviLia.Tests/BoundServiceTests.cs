// The bound registration service, reached as the app's own code reaches it, on the stand-in device
// in this process.
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.StandIn;
using FastAuthSDK.Models;
using PriviLia.Droid.Services;
using Xunit;

namespace PriviLia.Tests
{
    [Collection("device")]
    public class BoundServiceTests
    {
        public BoundServiceTests(Server server)
        {
            Assert.NotNull(server);
        }

        [Fact]
        public async Task BoundServiceRegistersADevice()
        {
            // The device boots: its data folder and its main loop.
            DeviceScreen.DataFolder = Paths.NewFolder();
            MainLoop.Start();
            var service = new IxranixService_Droid();
            IList<License> licenses = null;
            // The service is bound asynchronously: until it is connected the call returns null.
            for (var i = 0; i < 100 && licenses == null; i++)
            {
                licenses = await service.RegisterAsync("https://register.customer.example/", "ken", "100011", sender => Task.FromResult("token-of-ken"));
                if (licenses == null) await Task.Delay(100);
            }
            Assert.Single(licenses);
            Assert.False(service.IsRegistrationInProgress);
        }
    }
}
