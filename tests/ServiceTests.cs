/*
 * Starts the real host twice with command-line overrides, lets Worker run for about 2.5 seconds,
 * and reads what it appended to the day's log. The first run expects a clean start and stop. The
 * second points at a closed port and expects repeated errors without the loop stopping.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace HrDDCardAutoSyn.Tests
{
    public class ServiceTests
    {
        private static async Task<string> RunHost(string connectionString)
        {
            long mark = TestEnvironment.LogLength();
            IHost host = Program.CreateHostBuilder(new[] { "--ConnectionStrings:HrDb=" + connectionString, "--DingTalkApiUrl=" + TestEnvironment.ApiUrl }).Build();
            await host.StartAsync();
            await Task.Delay(2500);
            await host.StopAsync();
            host.Dispose();
            // Building the host overwrote the static connection string with the one from its
            // arguments, so it is put back for later tests.
            MyHRDAL.THRDAL.ConnectionString = TestEnvironment.ConnectionString;
            return TestEnvironment.LogSince(mark);
        }

        [Fact]
        public async Task HostStartsPollsAndStopsTheWorker()
        {
            TestEnvironment.Reset();
            string log = await RunHost(TestEnvironment.ConnectionString);
            Assert.Matches(new Regex("----V.2023.12.08.01----.*\n.*----服务开始 ----.*\n.*----服务停止----"), log);
            Assert.DoesNotContain("出错", log);

            // A run that throws (no database on port 1) is logged, and the loop goes on to the next run.
            log = await RunHost("Server=localhost;Port=1;Database=hrdd_test;User ID=hrdd;Password=hrdd;");
            Assert.True(Regex.Matches(log, "服务定时执行出错").Count >= 2, log);
            Assert.Contains("----服务停止----", log);
        }
    }
}
