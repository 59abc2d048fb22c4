/*
 * Reproduces the service's start path: AuthenticationService logs in with label and password under
 * a RetryPolicy, and the DeviceManager is started only if that succeeds. Start wires settings, an
 * event broker and a listener that counts BAD_CREDENTIALS events. The two tests check that a
 * correct password leads to open devices, and that a wrong one is tried twice, raises the event
 * each time and makes no REST call.
 */
using System;
using System.Linq;
using System.Threading;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JallaBex.Tests
{
    /// <summary>
    /// The service's start as OnStart joins it: log in with the stored label and password under a
    /// retry policy, then run the device manager.
    /// </summary>
    public class ServiceStartTest
    {
        /// <summary>
        /// Registered on the broker so each BAD_CREDENTIALS event increments Count through the
        /// subscription attribute.
        /// </summary>
        public class BadCredentialsListener
        {
            public int Count;

            [EventSubscription(BaseService.BAD_CREDENTIALS)]
            public void OnBadCredentials(object sender, EventArgs e) => Interlocked.Increment(ref Count);
        }

        private static (bool, DeviceManager, BadCredentialsListener) Start(string url, string password)
        {
            var settings = new MemorySettings();
            settings.Current.Domain = url;
            settings.Current.Label = "dm-1";
            settings.Current.Password = password;
            var eventBroker = TestSupport.CreateEventBroker();
            var listener = new BadCredentialsListener();
            eventBroker.Register(listener);
            var authentication = new AuthenticationService(settings, eventBroker);
            var deviceManager = new DeviceManager(settings, new DeviceManagerService(settings, eventBroker), eventBroker, new NativeMessageBroker());
            // One retry after 10 ms gives at most two login attempts, which is why the
            // wrong-password test expects two token requests.
            var policy = new RetryPolicy.Builder().Handle<Exception>().WaitAndRetry(1, attempt => TimeSpan.FromMilliseconds(10));

            // Returns false when every attempt fails. The manager is then never started, so no
            // REST request follows.
            var loggedIn = authentication.Login(policy, new Authentication.Request { Device = new AuthenticatorDevice { Name = "test" } }, false);
            if (loggedIn)
                deviceManager.Start();
            return (loggedIn, deviceManager, listener);
        }

        [Fact]
        public void LoginLoadsIdentityAndDevicesAndOpensThem()
        {
            using (var backend = TestSupport.StartBackend(new JObject { ["devices"] = new JArray(TestSupport.DeviceDto(2, "GenericHttpRelay", "LAN", "{}")) }))
            {
                var (loggedIn, deviceManager, _) = Start(backend.Url, "secret");

                Assert.True(loggedIn);
                Assert.True(TestSupport.WaitUntil(() => deviceManager.Devices.ToArray().Any(d => d.Id == 2 && d.IsOpen), 15));
                deviceManager.Stop();
            }
        }

        [Fact]
        public void WrongPasswordIsRetriedRaisesBadCredentialsAndStartsNothing()
        {
            using (var backend = TestSupport.StartBackend())
            {
                var (loggedIn, deviceManager, listener) = Start(backend.Url, "wrong");

                Assert.False(loggedIn);
                // Two token requests: the first attempt plus the single retry. Each rejection
                // raises the event, giving a count of 2.
                Assert.Equal(2, backend.Received("^/oauth/token$").Count);
                Assert.Equal(2, listener.Count);
                // No request under /rest-api/ confirms that nothing ran after the failed login.
                Assert.Empty(backend.Received("^/rest-api/"));
            }
        }
    }
}
