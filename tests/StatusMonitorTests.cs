using System;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using Microsoft.UpdateServices.Administration;
using WSUSManager;
using WSUSModule;
using Xunit;

// The stand-ins' state is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WSUSPlugin.Tests
{
    public class StatusMonitorTests
    {
        /// <summary>
        /// A new server per test, so history added by one test never reaches another.
        /// </summary>
        private readonly UpdateServer server = new UpdateServer();

        public StatusMonitorTests()
        {
            SetVersion("4.0.0.0");
            DiscoveryConfig.Instance.WSUSVersionsSupported = "3.2.7600.226, 4.0.0.0";
            // Clearing first drops whatever server another test class registered in the same
            // static map.
            AdminProxy.Servers.Clear();
            AdminProxy.Servers[("localhost", 80)] = server;
            WSUSServerConfigData.Instance.Enabled = false;
        }

        private static void SetVersion(string version)
        {
            RegistryUtil.SetRegKey64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Update Services\Server\Setup", "VersionString", version);
        }

        private void AddSync(SynchronizationResult result, int daysAgo)
        {
            // Start and end fall on the same UTC day. Every entry gets the error "ServerError",
            // but only a failed last sync is expected to show it.
            server.SynchronizationHistory.Add(new SynchronizationInfo { Result = result, StartTime = DateTime.UtcNow.AddDays(-daysAgo), EndTime = DateTime.UtcNow.AddDays(-daysAgo), Error = "ServerError" });
        }

        private static string Run()
        {
            return new StatusMonitor().Execute(new DTORequest(7, new Hashtable())).Result;
        }

        [Fact]
        public void SucceededLastSyncReportsStatusZeroAndDaysSince()
        {
            AddSync(SynchronizationResult.Succeeded, 3);

            string result = Run();

            // One success three days ago should give that local date first, a day count of 3,
            // details "Succeeded" and status 0.
            Assert.StartsWith("200 WS_LASTSUCCESSFULSYNCHRONIZATION=" + DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd"), result);
            Assert.Contains("$$$$$WS_DAYSSINCE_LASTSUCCESSFULSYNCHRONIZATION=3$$$$$", result);
            Assert.Contains("$$$$$WS_LASTSYNCHRONIZATION_STATUS_DETAILS=Succeeded$$$$$WS_SYNCHRONIZATION_STATUS=0$$$$$", result);
        }

        [Fact]
        public void UnsupportedOrMissingVersionIsRefused()
        {
            SetVersion("6.3.9600.16384");
            // A version missing from the list is refused with 205, quoting both the version and
            // the list.
            Assert.Equal("205 WSUS Server version '6.3.9600.16384' on this device is not listed in the Supported Versions '3.2.7600.226, 4.0.0.0'", Run());

            // Setting null makes the stub read the value as absent, which is expected to give the
            // other 205 message.
            SetVersion(null);
            Assert.Equal("205 Not able to get the WSUS Server version", Run());
        }

        [Fact]
        public void FailedLastSyncReportsStatusTwoWithItsError()
        {
            // The failure one day ago is the newest entry. The day count still goes back to the
            // success two days ago, giving 2. The details show "Failed", the failure's date in
            // yyyy-MMM-dd and its error, and the status is 2.
            AddSync(SynchronizationResult.Failed, 1);
            AddSync(SynchronizationResult.Succeeded, 2);

            string result = Run();

            Assert.Contains("WS_DAYSSINCE_LASTSUCCESSFULSYNCHRONIZATION=2$$$$$", result);
            Assert.Contains("WS_LASTSYNCHRONIZATION_STATUS_DETAILS=Failed. Date: " + DateTime.Now.AddDays(-1).ToString("yyyy-MMM-dd"), result);
            Assert.Contains(" Error :ServerError$$$$$WS_SYNCHRONIZATION_STATUS=2$$$$$", result);
        }

        [Fact]
        public void RunningLastSyncReportsStatusOne()
        {
            // A running newest sync should give status 1, even though a success follows it.
            AddSync(SynchronizationResult.Running, 0);
            AddSync(SynchronizationResult.Succeeded, 1);

            Assert.Contains("WS_SYNCHRONIZATION_STATUS=1$$$$$", Run());
        }

        [Fact]
        public void NoServerAtTheDefaultPortIsReported()
        {
            // With no server registered, GetUpdateServer throws a WebException, expected to come
            // back as a 205 result.
            AdminProxy.Servers.Clear();

            Assert.Equal("205 Unable to connect to Update Server.", Run());
        }

        [Fact]
        public void ManagementErrorsAreReportedWhenEnabled()
        {
            AddSync(SynchronizationResult.Succeeded, 1);
            WSUSServerConfigData.Instance.Enabled = true;
            WSUSServerErrors.Instance.GroupConfigError = "group missing";
            WSUSServerErrors.Instance.PatchApprovalError = "approval denied";
            // The errors are static and would leak into later tests, so finally empties them;
            // Enabled needs no reset because the constructor sets it.
            try
            {
                // The message starts with a space and lists both errors, and WS_DETECTEDERROR=1 is
                // the last pair.
                Assert.EndsWith("$$$$$WS_DETECTEDERRORMSG= WSUSGroupManagementError:group missing WSUSPatchApprovalError:approval denied$$$$$WS_DETECTEDERROR=1", Run());
            }
            finally
            {
                WSUSServerErrors.Instance.GroupConfigError = "";
                WSUSServerErrors.Instance.PatchApprovalError = "";
            }
        }
    }
}
