/*
 * Runs a WSUS server cleanup as a remote task by handing the work to a worker thread and holding
 * the caller until it ends. Execute starts LaunchCleanUp and polls the shared Inprogress flag
 * every ten seconds until the worker clears it. LaunchCleanUp builds a CleanupScope from the
 * request's string parameters, connects to the configured server, and cleans up only when the
 * server reports Ready. Progress events, the final summary and failures each go through
 * Submitresult, which wraps them in a response and queues it on the DataSender. Execute itself
 * returns null on every path.
 */
using System;
using System.Collections;
using dradaria.agent.framework.util;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using Microsoft.UpdateServices.Administration;
using System.Threading;
using WSUSManager;


namespace WSUSModule
{
    public class WSUSCleanupTask : NBaseModule
    {
        /// <summary>
        /// Written by Execute and again by the worker from the same request, then read by the
        /// progress handler and every log and submit call.
        /// </summary>
        private int TaskID;
        /// <summary>
        /// Handshake between the two threads: Execute sets it before starting the worker, and the
        /// worker's finally block clears it, which ends Execute's wait loop.
        /// </summary>
        private bool Inprogress = false;

        /// <summary>
        /// Blocks until the worker finishes; the outcome reaches the server only through the queued
        /// submissions, so the null return carries nothing. The catch here sees only failures
        /// raised on this thread, such as reading the request or starting the thread; worker
        /// failures are reported by the worker.
        /// </summary>
        public override DTOResponse Execute(DTORequest taskParameter)
        {
            DateTime beforeCleanupDate = System.DateTime.Now;
            Thread thd = new Thread(new ParameterizedThreadStart(LaunchCleanUp));
            try
            {
                TaskID = taskParameter.TaskID;

                if (this.Logger.IsInfoEnabled)
                {
                    this.Logger.InfoFormat("Task ID = {0}, WSUSCleanupTask task received.", TaskID);
                }

                // Set before Start so the loop below cannot read false and return before the
                // worker has assigned the flag itself.
                Inprogress = true;
                thd.Start(taskParameter);

                while (Inprogress)
                {
                    // Polling interval, so Execute returns up to ten seconds after the worker
                    // actually finishes.
                    Thread.Sleep(10000);
                }
            }
            catch (Exception ex)
            {

                if (this.Logger.IsErrorEnabled)
                {
                    this.Logger.ErrorFormat("Task ID = {0}, Execute: Failed with error :: {1}.", TaskID, ex);
                }

                DateTime afterCleanupDate = System.DateTime.Now;
                // The start time is when Execute began, not when the worker started.
                Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED, ex.Message, TaskID, beforeCleanupDate, afterCleanupDate);
            }

            return null;
        }

        /// <summary>
        /// Runs on the worker thread with the DTORequest passed through Start as an object.
        /// </summary>
        private void LaunchCleanUp(object TaskParams)
        {
            DTORequest taskParameter = (DTORequest)TaskParams;
            TaskID = taskParameter.TaskID;
            DateTime beforeCleanupDate = System.DateTime.Now;

            try
            {
                Inprogress = true;
                CleanupScope cleanupScope = new CleanupScope();

                Hashtable parameterTable = taskParameter.getTaskParameter();


                // Each key must hold "true" or "false", in any letter case, for Boolean.Parse. A
                // missing key casts to null, Parse throws, and the catch below reports the task as
                // failed.
                cleanupScope.CleanupObsoleteComputers = Boolean.Parse((String)parameterTable["cleanupObsoleteComputers"]);
                cleanupScope.CleanupObsoleteUpdates = Boolean.Parse((String)parameterTable["cleanupObsoleteUpdates"]);
                cleanupScope.CleanupUnneededContentFiles = Boolean.Parse((String)parameterTable["cleanupUnneededContentFiles"]);
                cleanupScope.DeclineExpiredUpdates = Boolean.Parse((String)parameterTable["declineExpiredUpdates"]);
                cleanupScope.DeclineSupersededUpdates = Boolean.Parse((String)parameterTable["declineSupersededUpdates"]);
                // Compression is requested on every run; there is no request parameter for it.
                cleanupScope.CompressUpdates = true;

                // The boolean asks for a non-SSL connection; the address and port come from the
                // shared configuration singleton rather than the request.
                IUpdateServer wsus = AdminProxy.GetUpdateServer(WSUSServerConfigData.Instance.IP, false, WSUSServerConfigData.Instance.Port);
                IUpdateServerConfiguration configuration = wsus.GetConfiguration();

                UpdateServerConfigurationState configState = configuration.GetUpdateServerConfigurationState();

                if (this.Logger.IsInfoEnabled)
                {
                    this.Logger.InfoFormat("Task ID = {0}, WSUSCleanupTask: Parameters received," +
                                           "CleanupObsoleteComputers={1}, CleanupObsoleteUpdates={2}, CleanupUnneededContentFiles={3}, DeclineExpiredUpdates={4}, DeclineSupersededUpdates={5}", TaskID,
                                           cleanupScope.CleanupObsoleteComputers, cleanupScope.CleanupObsoleteUpdates, cleanupScope.CleanupUnneededContentFiles,
                                           cleanupScope.DeclineExpiredUpdates, cleanupScope.DeclineSupersededUpdates);
                }


                // Any state other than Ready is reported as a failure without attempting cleanup.
                if (configState == UpdateServerConfigurationState.Ready)
                {
                    ICleanupManager cleanupManager = wsus.GetCleanupManager();
                    // Subscribed before PerformCleanup, which runs on this thread, so each
                    // progress event during cleanup becomes an in-progress submission.
                    cleanupManager.ProgressHandler += new CleanupProgressEventHandler(CheckCleanupProgress);
                    CleanupResults cleanupResults = cleanupManager.PerformCleanup(cleanupScope);
                    string finalResult = GetCleanupResultString(cleanupResults);

                    DateTime afterCleanupDate = System.DateTime.Now;

                    Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED, finalResult, TaskID, beforeCleanupDate, afterCleanupDate);
                    if (this.Logger.IsInfoEnabled)
                    {
                        this.Logger.InfoFormat("Task ID = {0}, WSUSCleanupTask: Completed. FinalResult: {1}", TaskID, finalResult);
                    }
                }
                else
                {
                    string logStr = "WSUS server is not ready for cleanup(Busy).";
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.InfoFormat("Task ID = {0}, LaunchCleanUp: {1}", TaskID, logStr);
                    }
                    // This overload stamps both the start and finish times with the current time.
                    Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED, logStr, TaskID);
                }

            }
            catch (Exception ex)
            {
                if (this.Logger.IsErrorEnabled)
                {
                    this.Logger.ErrorFormat("Task ID = {0}, WSUSCleanupTask: Failed with error :: {1}.", TaskID, ex);
                }

                DateTime afterCleanupDate = System.DateTime.Now;
                // Only the generic text is submitted; the exception details go to the log alone.
                Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED, "Caught Exception", TaskID, beforeCleanupDate, afterCleanupDate);
            }
            finally
            {
                // Runs on every outcome, so Execute's wait loop always ends once this method
                // exits.
                Inprogress = false;
            }
        }

        /// <summary>
        /// Relays each cleanup progress message as an in-progress result. An empty ProgressInfo
        /// still submits the status, but with no device results.
        /// </summary>
        private void CheckCleanupProgress(Object sender, CleanupEventArgs e)
        {
            if (this.Logger.IsInfoEnabled)
            {
                this.Logger.InfoFormat("Task ID = {0}, WSUSCleanupTask: InProgress :: {1}.", TaskID, e.ProgressInfo);
            }
            Submitresult(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_IN_PROGRESS, e.ProgressInfo, TaskID);
        }

        /// <summary>
        /// Convenience overload for results that have no meaningful duration.
        /// </summary>
        private void Submitresult(String ResponseState, String Message, int TaskID)
        {
            Submitresult(ResponseState, Message, TaskID, System.DateTime.Now, System.DateTime.Now);
        }

        /// <summary>
        /// Builds one task result holding one device result for the local address, shaped by
        /// ResponseState, and queues it for submission. A state matching none of the four branches
        /// leaves Status unset but is still queued.
        /// </summary>
        private void Submitresult(String ResponseState, String Message, int TaskID, DateTime startTime, DateTime finishTime)
        {
            T_RemoteExecutionTaskResult taskResult = new T_RemoteExecutionTaskResult();
            taskResult.RemoteExecutionTaskID = TaskID;

            // The in-progress branch records no start or finish times.
            if (ResponseState.Equals(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_IN_PROGRESS))
            {
                taskResult.Status = ResponseState;
                if (!string.IsNullOrEmpty(Message))
                {
                    ArrayList deviceResults = new ArrayList();
                    T_ActivityResult3 actResult1 = new T_ActivityResult3();
                    actResult1.DeviceURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
                    actResult1.Message = Message;
                    actResult1.Status = RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS;
                    actResult1.return_code = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE;
                    deviceResults.Add(actResult1);
                    if (deviceResults.Count > 0)
                    {
                        // ToArray(Type) requires each element to be assignable to
                        // T_ActivityResult, which holds here because T_ActivityResult3 instances
                        // are stored.
                        taskResult.DeviceResults = (T_ActivityResult[])deviceResults.ToArray(typeof(T_ActivityResult));
                    }
                }
            }
            else if (ResponseState.Equals(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED))
            {
                taskResult.Status = ResponseState;
                ArrayList deviceResults = new ArrayList();
                T_ActivityResult3 actResult1 = new T_ActivityResult3();
                actResult1.DeviceURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
                actResult1.Status = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS;
                actResult1.return_code = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE;
                actResult1.Message = Message;
                // Times are sent in UTC.
                actResult1.start_time = startTime.ToUniversalTime();
                actResult1.finish_time = finishTime.ToUniversalTime();
                deviceResults.Add(actResult1);
                if (deviceResults.Count > 0)
                {
                    taskResult.DeviceResults = (T_ActivityResult[])deviceResults.ToArray(typeof(T_ActivityResult));
                }
            }
            else if (ResponseState.Equals(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED))
            {
                taskResult.Status = ResponseState;
                ArrayList deviceResults = new ArrayList();
                T_ActivityResult3 actResult1 = new T_ActivityResult3();
                actResult1.DeviceURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
                actResult1.Status = RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
                actResult1.return_code = RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE;
                actResult1.Message = Message;
                actResult1.start_time = startTime.ToUniversalTime();
                actResult1.finish_time = finishTime.ToUniversalTime();
                deviceResults.Add(actResult1);
                if (deviceResults.Count > 0)
                {
                    taskResult.DeviceResults = (T_ActivityResult[])deviceResults.ToArray(typeof(T_ActivityResult));
                }
            }
            else if (ResponseState.Equals(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_SCHEDULED))
            {
                // This branch uses the base T_ActivityResult type and sets no return code or
                // times.
                taskResult.Status = ResponseState;
                ArrayList deviceResults = new ArrayList();
                T_ActivityResult actResult1 = new T_ActivityResult();
                actResult1.DeviceURI = RemoteExecutionTaskKeys.IP_127_0_0_1;
                actResult1.Status = RemoteExecutionTaskKeys.T_ACTIVITY_SCHEDULED;
                actResult1.Message = Message;
                deviceResults.Add(actResult1);
                if (deviceResults.Count > 0)
                {
                    taskResult.DeviceResults = (T_ActivityResult[])deviceResults.ToArray(typeof(T_ActivityResult));
                }
            }

            // Each response carries exactly one task result and is queued under TaskID rather than
            // sent directly.
            ArrayList taskResults = new ArrayList();
            taskResults.Add(taskResult);
            DTOResponse dtoresponse = new DTOResponse((T_RemoteExecutionTaskResult[])taskResults.ToArray(typeof(T_RemoteExecutionTaskResult)), TaskID);

            DataSender sender = DataSender.getInstance();
            sender.EnqueueForSubmit(dtoresponse, TaskID);
        }

        /// <summary>
        /// Formats the cleanup counters into a single message, returning an empty string if
        /// formatting throws, for example when cleanupResults is null.
        /// </summary>
        private String GetCleanupResultString(CleanupResults cleanupResults)
        {
            string finalResult = "";
            try
            {
                // Argument {0} is the "$$$$$" marker placed between entries. For example,
                // DiskSpaceFreed 1048576 and ExpiredUpdatesDeclined 3 produce "Disk Space Freed =
                // 1048576 $$$$$Expired Updates Declined = 3 $$$$$…", ending with the
                // compressed-updates count and no trailing marker.
                finalResult = string.Format("Disk Space Freed = {1} {0}Expired Updates Declined = {2} {0}" +
                                 "Obsolete Computers Deleted = {3} {0}Obsolete Updates Deleted = {4} {0}" +
                                 "Superseded Updates Declined = {5} {0}Updates Compressed = {6}",
                                 "$$$$$", cleanupResults.DiskSpaceFreed, cleanupResults.ExpiredUpdatesDeclined,
                                 cleanupResults.ObsoleteComputersDeleted, cleanupResults.ObsoleteUpdatesDeleted,
                                 cleanupResults.SupersededUpdatesDeclined, cleanupResults.UpdatesCompressed);
            }
            catch (Exception ex)
            {
                if (this.Logger.IsErrorEnabled)
                {
                    this.Logger.ErrorFormat("Task ID = {0}, WSUSCleanupTask: Not able to process the Cleanup results. Exception :: {1}.", TaskID, ex);
                }
            }
            return finalResult;
        }
    }
}
