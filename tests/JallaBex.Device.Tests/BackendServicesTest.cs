using System;
using System.Linq;
using System.Threading;
using JallaBex.API;
using JallaBex.API.Authorization;
using JallaBex.Device.API;
using JallaBex.Logging;
using log4net;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JallaBex.Tests
{
    public class BackendServicesTest
    {
        [Fact]
        public void AuthenticationGetsATokenAndVerifiesIt()
        {
            using (var backend = TestSupport.StartBackend())
            {
                var settings = new MemorySettings();
                var service = new AuthenticationService(settings, TestSupport.CreateEventBroker());

#pragma warning disable 618
                Assert.True(service.Login("dm-1", "secret", backend.Url).Result);
                var token = settings.Current.AccessToken;
                Assert.NotNull(token);
                Assert.Equal("dm-1", settings.Current.Label);

                Assert.True(service.VerifyToken(backend.Url, token).Result);
                Assert.Null(settings.Current.Label);

                var error = Assert.Throws<AggregateException>(() => service.Login("dm-1", "wrong", backend.Url).Result);
#pragma warning restore 618
                Assert.IsType<AuthorizationException>(error.InnerException);
            }
        }

        [Fact]
        public void DeviceManagerServicePollsCommandsAndDeletesThem()
        {
            using (var backend = TestSupport.StartBackend())
            {
                var (settings, _, service) = TestSupport.Login(backend.Url);
                settings.Current.Id = service.GetAuthenticatedDeviceManager().Id;
                backend.Enqueue(JObject.Parse("{\"databaseId\":5,\"type\":" + (int)DeviceManagerCommandType.ReloadConfiguration + ",\"parameters\":{}}"));

                var response = service.PollAsync(CancellationToken.None).Result;

                Assert.Equal(7, settings.Current.Id);
                var command = Assert.Single(response.Commands);
                Assert.Equal(DeviceManagerCommandType.ReloadConfiguration, command.Type);
                Assert.NotNull(backend.Received("^/rest-api/devicemanager/7/poll$").Single());

                service.DeleteCommand(command.Id, command.Optlock);
                Assert.Equal(200, backend.Received("^/rest-api/devicemanager/command/5$").Single().Status);
                Assert.Empty(service.PollAsync(CancellationToken.None).Result.Commands);
            }
        }

        [Fact]
        public void WarnLogEventReachesTheRemoteLogEndpoint()
        {
            using (var backend = TestSupport.StartBackend())
            {
                var (settings, eventBroker, _) = TestSupport.Login(backend.Url);
                ((Hierarchy)LogManager.GetRepository()).Configured = true;
                RemoteLoggingAppender.Configure(settings, eventBroker);
                var logger = LogManager.GetLogger(typeof(BackendServicesTest));

                logger.Info("not sent");
                logger.Warn("reader offline");
                LogManager.Flush(5000);

                var request = backend.WaitFor("^/rest-api/log/devicemanager$", TimeSpan.FromSeconds(5));
                Assert.Contains("reader offline", request.Body);
                Assert.DoesNotContain("not sent", request.Body);
            }
        }
    }
}
