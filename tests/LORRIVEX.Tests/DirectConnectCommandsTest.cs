using System;
using System.Collections.Generic;
using LORRIVEX.Direct.Connect.Commands;
using LORRIVEX.Framework;
using Newtonsoft.Json;
using Xunit;

namespace LORRIVEX.Tests
{
    public class DirectConnectCommandsTest
    {
        [Fact]
        public void ResponseSurvivesJsonRoundTrip()
        {
            var response = new GetAdaptersResponse
            {
                IsResponse = true,
                RequestId = Guid.NewGuid(),
                Result = new ResultInformation(true, "2 adapters"),
                Adapters = new List<AdapterInfo> { new AdapterInfo { Name = "FunlineAdapter", GeneralConfigurationHelpText = "Port=COM1" } },
                CompressContent = true,
            };

            string json = JsonConvert.SerializeObject(response);
            var read = JsonConvert.DeserializeObject<GetAdaptersResponse>(json);

            Assert.Contains("\"Caption\":\"GetAdaptersResponse\"", json);
            Assert.Contains("\"RequestStatus\":{\"Successful\":true,\"ResultText\":\"2 adapters\"}", json);
            Assert.DoesNotContain("CompressContent", json);
            Assert.Equal(response.Id, read.Id);
            Assert.Equal(response.RequestId, read.RequestId);
            Assert.True(read.IsResponse);
            Assert.True(read.Result.Successful);
            Assert.Equal("2 adapters", read.Result.ResultText);
            Assert.Equal("Port=COM1", read.Adapters[0].GeneralConfigurationHelpText);
        }
    }
}
