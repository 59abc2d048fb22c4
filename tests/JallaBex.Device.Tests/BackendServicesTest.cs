/*
 * Logs in against the test back end and checks the stored token and label. It then verifies the
 * token and expects a wrong password to fail with AuthorizationException.
 */
using System;
using JallaBex.API;
using JallaBex.API.Authorization;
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
                // Reading Result wraps the task's failure in an AggregateException.
                Assert.IsType<AuthorizationException>(error.InnerException);
            }
        }
    }
}
