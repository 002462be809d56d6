/*
 * Runs WSUSCleanupTask for task 9 against an in-process UpdateServer and reads the results queued
 * on DataSender, since Execute is expected to return null. The constructor clears the server map
 * and the queue, so each test sees only its own results. Options builds the five cleanup
 * parameters as "true" or "false". The tests check the progress and completion statuses, the
 * counts in the completion message, and that a busy server or a missing option fails without
 * touching the counts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using Microsoft.UpdateServices.Administration;
using WSUSModule;
using Xunit;

namespace WSUSPlugin.Tests
{
    public class WSUSCleanupTaskTests
    {
        /// <summary>
        /// Starting counts; the chosen options should report them whole, so 1024 should appear as
        /// Disk Space Freed.
        /// </summary>
        private readonly UpdateServer server = new UpdateServer { ObsoleteComputers = 3, ObsoleteUpdates = 12, ExpiredUpdates = 5, SupersededUpdates = 40, UnneededContentBytes = 1024, UpdatesToCompress = 8 };

        public WSUSCleanupTaskTests()
        {
            AdminProxy.Servers.Clear();
            AdminProxy.Servers[("localhost", 80)] = server;
            DataSender.getInstance().Queue.Clear();
        }

        private static Hashtable Options(bool computers, bool updates, bool content, bool expired, bool superseded)
        {
            Hashtable options = new Hashtable();
            // bool.ToString gives "True" or "False", lowered here to "true" or "false".
            options["cleanupObsoleteComputers"] = computers.ToString().ToLower();
            options["cleanupObsoleteUpdates"] = updates.ToString().ToLower();
            options["cleanupUnneededContentFiles"] = content.ToString().ToLower();
            options["declineExpiredUpdates"] = expired.ToString().ToLower();
            options["declineSupersededUpdates"] = superseded.ToString().ToLower();
            return options;
        }

        private static List<T_RemoteExecutionTaskResult> Run(Hashtable options)
        {
            Assert.Null(new WSUSCleanupTask().Execute(new DTORequest(9, options)));
            // Flattens the TaskResults of every queued response, in queue order.
            return DataSender.getInstance().Queue.SelectMany(response => response.TaskResults).ToList();
        }

        [Fact]
        public void CleanupReportsProgressThenTheCountsOfTheChosenOptions()
        {
            // Chooses computers, content and expired: four IN_PROGRESS results are expected before
            // one COMPLETED.
            List<T_RemoteExecutionTaskResult> results = Run(Options(true, false, true, true, false));

            Assert.All(results, result => Assert.Equal(9, result.RemoteExecutionTaskID));
            Assert.Equal(new[] { "IN_PROGRESS", "IN_PROGRESS", "IN_PROGRESS", "IN_PROGRESS", "COMPLETED" }, results.Select(result => result.Status));
            T_ActivityResult3 completed = (T_ActivityResult3)results.Last().DeviceResults.Single();
            Assert.Equal("SUCCESS", completed.Status);
            // Chosen options report their starting counts (1024, 5, 3), and unchosen ones report
            // 0. Compression is not among the five options, yet all 8 updates are expected as
            // compressed.
            Assert.Equal("Disk Space Freed = 1024 $$$$$Expired Updates Declined = 5 $$$$$Obsolete Computers Deleted = 3 $$$$$" +
                         "Obsolete Updates Deleted = 0 $$$$$Superseded Updates Declined = 0 $$$$$Updates Compressed = 8", completed.Message);
        }

        [Fact]
        public void BusyServerFailsTheTask()
        {
            // Busy should fail the task with the state name in parentheses and return_code 1.
            // ObsoleteComputers still at 3 shows that no cleanup ran.
            server.ConfigurationState = UpdateServerConfigurationState.Busy;

            T_ActivityResult3 failed = (T_ActivityResult3)Run(Options(true, true, true, true, true)).Single(result => result.Status == "FAILED").DeviceResults.Single();

            Assert.Equal("WSUS server is not ready for cleanup(Busy).", failed.Message);
            Assert.Equal(1, failed.return_code);
            Assert.Equal(3, server.ObsoleteComputers);
        }

        [Fact]
        public void MissingOptionFailsTheTask()
        {
            Hashtable options = Options(true, true, true, true, true);
            // Without declineSupersededUpdates, the only expected result is FAILED with "Caught
            // Exception", and all 40 superseded updates stay.
            options.Remove("declineSupersededUpdates");

            T_RemoteExecutionTaskResult failed = Run(options).Single();

            Assert.Equal("FAILED", failed.Status);
            Assert.Equal("Caught Exception", failed.DeviceResults.Single().Message);
            Assert.Equal(40, server.SupersededUpdates);
        }
    }
}
