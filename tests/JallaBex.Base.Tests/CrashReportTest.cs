using System;
using System.IO;
using System.Linq;
using JallaBex.Exceptions;
using JallaBex.Support;
using Xunit;

namespace JallaBex.Tests
{
    public class CrashReportTest
    {
        [Fact]
        public void CrashReportIsWrittenAndReadBack()
        {
            var before = Directory.Exists(CrashReport.Location) ? Directory.GetFiles(CrashReport.Location) : new string[0];

            new InvalidOperationException("boom").WriteCrashReport();

            var file = Directory.GetFiles(CrashReport.Location).Except(before).Single();
            using (var stream = File.OpenRead(file))
            {
                var report = CrashReport.Deserialize(stream);
                Assert.Equal("boom", report.Message);
                Assert.Contains("InvalidOperationException", report.StackTrace);
            }
            File.Delete(file);
        }
    }
}
