/*
 * Builds a health report for the WSUS server on this device in answer to a monitoring task.
 * Execute first checks the installed server version from the registry against a configured list,
 * then queries synchronization history and state, then appends management errors recorded in the
 * WSUSServerErrors singleton. All results go into a StatusMonitorScanDetails, which produces the
 * response. Each failed check stops the run and returns a DTOResponse whose message is "205 "
 * followed by the reason. If connecting to the default server fails, the connection is retried
 * using a port from the registry and an address from the IIS site binding.
 */
using System;
using dradaria.agent.framework.util;
using Microsoft.UpdateServices.Administration;
using WSUSManager;
using System.DirectoryServices;
using dradaria.agent.framework;

namespace WSUSModule
{
    public class StatusMonitor : NBaseModule
    {
        public StatusMonitor()
            : base()
        {
            // Set after the base constructor runs, so it replaces any name the base assigns.
            moduleName = "WSUSModule.dll";
        }


        /// <summary>
        /// The checks run in a fixed order: version, then synchronization, then management errors.
        /// Management errors are collected only when the synchronization step returns no error, and
        /// every failure path returns before the scan details are turned into a response.
        /// </summary>
        public override DTOResponse Execute(DTORequest taskParameter)
        {
            DTOResponse dtoresponse = null;
            if (this.Logger.IsDebugEnabled)
                this.Logger.DebugFormat("TaskID : {0}, Started", taskParameter.TaskID);

            try
            {
                // Returns null or an empty string when the version is supported, otherwise a
                // message that becomes the failure reason.
                string err = ReadRegKeys_VersionSupported();
                if (!string.IsNullOrEmpty(err))
                {
                    dtoresponse = new DTOResponse(taskParameter.TaskID.ToString(), Utility.GetCurrentTimeString(), "205 " + err);
                    return dtoresponse;
                }

                StatusMonitorScanDetails scanDetails = new StatusMonitorScanDetails(taskParameter.TaskID);

                // Returns an empty string on success and fills the synchronization fields of
                // scanDetails as a side effect.
                string strError = GetSyncError(scanDetails, taskParameter.TaskID);
                if (string.IsNullOrEmpty(strError))
                {
                    GetPatchManagementErrors(scanDetails, taskParameter.TaskID);
                    dtoresponse = scanDetails.GetDTOResponse(scanDetails);
                }
                else
                {
                    dtoresponse = new DTOResponse(taskParameter.TaskID.ToString(), Utility.GetCurrentTimeString(), "205 " + strError);
                    if (this.Logger.IsErrorEnabled)
                    {
                        this.Logger.ErrorFormat("TaskID : {0}, Failed: {1}", taskParameter.TaskID.ToString(), strError);
                    }
                    return dtoresponse;
                }
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are reported with the same "205 " prefix, followed by
                // "Exception: " and the message.
                dtoresponse = new DTOResponse(taskParameter.TaskID.ToString(), Utility.GetCurrentTimeString(), "205 Exception: " + ex.Message);
                if (this.Logger.IsErrorEnabled)
                {
                    this.Logger.ErrorFormat("TaskID : {0}, exception : {1}", taskParameter.TaskID.ToString(), ex);
                }
            }

            if (this.Logger.IsDebugEnabled)
                this.Logger.DebugFormat("TaskID : {0}, Completed", taskParameter.TaskID.ToString());

            return dtoresponse;
        }


        //Querying WSUS Server for Synchronization information
        private string GetSyncError(StatusMonitorScanDetails ScanDetails, Int32 TaskID)
        {
            // Returns an empty string when the synchronization data was read, otherwise the reason
            // it was not. The scan-details fields are set only for data actually fetched.
            IUpdateServer wsus = null;
            ISubscription subscription = null;
            SynchronizationInfoCollection syncInfoHistory = null;
            ISynchronizationInfo syncInfoLast = null;
            string strError = "";
            
            try
            {
                // The parameterless overload connects to the local server using default settings.
                wsus = AdminProxy.GetUpdateServer();
            }
            catch (Exception ex)
            {
                //Default port check failed, check the configured port
                strError = "Unable to connect to Update Server.";
                if (this.Logger.IsErrorEnabled)
                {
                    this.Logger.ErrorFormat("TaskID : {0}, GetUpdateServer() failed. Exception : {1}", TaskID.ToString(), ex);
                }

                // The error is cleared only if the fallback returns a server; otherwise the
                // unreachable message is returned and no query is made.
                wsus = CheckIfWsusOnNonDefaultPort();
                if (wsus != null)
                    strError = "";
            }

            if (string.IsNullOrEmpty(strError))
            {
                try
                {
                    subscription = wsus.GetSubscription();
                    syncInfoHistory = subscription.GetSynchronizationHistory();    //Do not change this statement, one of the important call to get the sync information
                    syncInfoLast = subscription.GetLastSynchronizationInfo();
                }
                catch (Exception ex)
                {
                    // If one of the three calls throws, whatever was fetched before it is still
                    // used below, but the non-empty error makes Execute report failure.
                    strError = "Exception occured while processing the synchronization results. " + ex.Message;
                    if (this.Logger.IsErrorEnabled)
                    {
                        this.Logger.ErrorFormat("TaskID : {0}, Exception occured while processing the synchronization results. Exception : {1}", TaskID.ToString(), ex);
                    }
                }

                if (syncInfoHistory != null)
                {
                    // Takes the first Succeeded entry in the collection's own order and stops. If
                    // none succeeded, the last-successful fields stay unset.
                    foreach (ISynchronizationInfo hist in syncInfoHistory)
                    {
                        if (hist.Result == SynchronizationResult.Succeeded)
                        {
                            if (this.Logger.IsDebugEnabled)
                                this.Logger.DebugFormat("TaskID : {0}, LASTSUCCESSFULSYNCHRONIZATION DATE : {1}", TaskID.ToString(), hist.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
                            ScanDetails.WS_LASTSUCCESSFULSYNCHRONIZATION = hist.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

                            TimeSpan diff = new TimeSpan(DateTime.Now.Ticks - hist.StartTime.ToLocalTime().Ticks);
                            double DaysDiff = diff.TotalDays;
                            // The "#" format writes nothing for values that round to zero, so
                            // anything under one day is forced to "0". For example, 0.6 days gives
                            // "0", 1.5 gives "2", and 2.4 gives "2".
                            ScanDetails.WS_DAYSSINCE_LASTSUCCESSFULSYNCHRONIZATION = DaysDiff < 1 ? "0" : DaysDiff.ToString("#");
                            //break through, as we need only the last successfully completed sync date;
                            break;
                        }
                    }
                }

                if (syncInfoLast != null)
                {
                    ScanDetails.WS_LASTSYNCHRONIZATION = syncInfoLast.StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                    ScanDetails.WS_LASTSYNCHRONIZATION_STATUS_DETAILS = syncInfoLast.Result.ToString();

                    // Status "2" means no successful sync was found in history, or the latest sync
                    // Failed or reported Unknown. "1" means the latest is Started or Running, and
                    // "0" covers everything else, such as Succeeded.
                    if (string.IsNullOrEmpty(ScanDetails.WS_LASTSUCCESSFULSYNCHRONIZATION) || syncInfoLast.Result == SynchronizationResult.Failed
                        || syncInfoLast.Result == SynchronizationResult.Unknown)
                    {
                        ScanDetails.WS_SYNCHRONIZATION_STATUS = "2";

                        if (syncInfoLast.Result == SynchronizationResult.Failed)
                            ScanDetails.WS_LASTSYNCHRONIZATION_STATUS_DETAILS = "Failed. Date: " + syncInfoLast.EndTime.ToLocalTime().ToString("yyyy-MMM-dd HH:mm:ss") + " Error :" + syncInfoLast.Error.ToString();
                    }
                    else if (syncInfoLast.Result == SynchronizationResult.Started || syncInfoLast.Result == SynchronizationResult.Running)
                    {
                        ScanDetails.WS_SYNCHRONIZATION_STATUS = "1";
                    }
                    else
                    {
                        ScanDetails.WS_SYNCHRONIZATION_STATUS = "0";
                    }

                }
            }

            return strError;
        }

        /// <summary>
        /// Rebuilds a connection from the server's setup data: the port comes from the registry,
        /// and the address from the first ServerBindings entry of the IIS site whose index is
        /// stored in the registry. Any failing step logs and returns null.
        /// </summary>
        private IUpdateServer CheckIfWsusOnNonDefaultPort()
        {
            if (this.Logger.IsDebugEnabled)
            {
                this.Logger.DebugFormat("Checking if Wsus is on Non DefaultPort");
            }

            String configKeyStatus = @"SOFTWARE\Microsoft\Update Services\Server\Setup";
            String PortNumberKey = "PortNumber";
            String IISIndexKeyName = "IISTargetWebSiteIndex";

            short WsusPortNumber = -1;
            String IISIndexValue;
            try
            {
                String PortNumberValue = RegistryUtil.ReadRegKey64Numeric(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, configKeyStatus, PortNumberKey);
                if (string.IsNullOrEmpty(PortNumberValue))
                {
                    // A missing port value defaults to "80".
                    PortNumberValue = "80";
                }

                IISIndexValue = RegistryUtil.ReadRegKey64Numeric(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, configKeyStatus, IISIndexKeyName);

                if (this.Logger.IsDebugEnabled)
                {
                    this.Logger.DebugFormat("ReadRegKeys: IISIndex {0}, Port {1}", IISIndexValue, PortNumberValue);
                }
                
                // The parse result is not checked; if the text is not a valid short, TryParse
                // leaves 0 in WsusPortNumber.
                short.TryParse(PortNumberValue, out WsusPortNumber);
            }
            catch (Exception ex)
            {
                if (this.Logger.IsErrorEnabled)
                {
                    this.Logger.ErrorFormat("ReadRegKeys (wsus port/webindex): {0}", ex);
                }
                return null;
            }


            //Get All IP and port is IIS
            string IPAddress = "127.0.0.1";
            try
            {
                // Opens the IIS metabase entry for the site index read above; a binding has the
                // form "IP:port:hostheader", and only the IP part is used.
                DirectoryEntry IISObj = new DirectoryEntry("IIS://localhost/w3svc/" + IISIndexValue);
                PropertyValueCollection serverbindings = IISObj.Properties["ServerBindings"];

                string[] bindingParts = null;
                if (serverbindings != null && serverbindings.Count > 0)
                {
                    string binding = serverbindings[0].ToString();
                    bindingParts = binding.Split(new char[] { ':' });                    
                }

                IPAddress = bindingParts[0];
                
                // A binding with no IP, such as ":8530:", splits to an empty first part and falls
                // back to 127.0.0.1.
                IPAddress = string.IsNullOrEmpty(IPAddress) ? "127.0.0.1" : IPAddress;

                if (this.Logger.IsDebugEnabled)
                {
                    this.Logger.DebugFormat("GetWebSiteIP: {0}", IPAddress);
                }
            }
            catch (Exception ex)
            {
                if (this.Logger.IsErrorEnabled)
                {
                    this.Logger.ErrorFormat("GetWebSiteIP: {0}", ex);
                }
                return null;
            }


            IUpdateServer wsus = null;
            try            
            {
                // Uses the registry port, not the port in the binding, with a non-SSL connection.
                wsus = AdminProxy.GetUpdateServer(IPAddress, false, WsusPortNumber);
            }
            catch (Exception ex)
            {
                if (this.Logger.IsErrorEnabled)
                {
                    this.Logger.ErrorFormat("Get Webser: {0}", ex);
                }
                return null;
            }

            return wsus;
        }


        /// <summary>
        /// Copies errors recorded in the WSUSServerErrors singleton into the scan details, and only
        /// when WSUS management is enabled in configuration.
        /// </summary>
        private void GetPatchManagementErrors(StatusMonitorScanDetails ScanDetails, Int32 TaskID)
        {
            if (!WSUSServerConfigData.Instance.Enabled)
            {
                if (this.Logger.IsInfoEnabled)
                {
                    this.Logger.InfoFormat("TaskID : {0}, WSUS Managemnt is not enabled - Check for patch management errors is skipped ", TaskID.ToString());
                }
                return;
            }


            //WSUS Management is ENABLED - check if any error while Computer Group traffic or Patch Management
            ScanDetails.WS_DETECTEDERRORMSG = "";

            if (!string.IsNullOrEmpty(WSUSServerErrors.Instance.GroupConfigError))
            {
                ScanDetails.WS_DETECTEDERRORMSG = " WSUSGroupManagementError:" + WSUSServerErrors.Instance.GroupConfigError;
            }

            if (!string.IsNullOrEmpty(WSUSServerErrors.Instance.PatchApprovalError))
            {
                // Messages are appended with a leading space and a label. With both errors present
                // the text reads " WSUSGroupManagementError:X WSUSPatchApprovalError:Y".
                ScanDetails.WS_DETECTEDERRORMSG = ScanDetails.WS_DETECTEDERRORMSG + " WSUSPatchApprovalError:" + WSUSServerErrors.Instance.PatchApprovalError;
            }

            if (!string.IsNullOrEmpty(ScanDetails.WS_DETECTEDERRORMSG))
            {
                // Set only to "1"; when no error is found the flag keeps whatever value the scan
                // details started with.
                ScanDetails.WS_DETECTEDERROR = "1";
                if (this.Logger.IsInfoEnabled)
                {
                    this.Logger.InfoFormat("TaskID : {0}, Error detected: {1}", TaskID.ToString(), ScanDetails.WS_DETECTEDERRORMSG);
                }
            }
        }

        

        /// <summary>
        /// Returns null when the registry version is listed as supported. Otherwise it returns a
        /// message explaining that the version is unlisted, could not be read, or that reading it
        /// threw.
        /// </summary>
        private string ReadRegKeys_VersionSupported()
        {
            string ReportError = null;

            String configKeyStatus=@"SOFTWARE\Microsoft\Update Services\Server\Setup";
            String VersionKey = "VersionString";

            String VersionValue = "";
            try
            {
                VersionValue = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, configKeyStatus, VersionKey);
                if (this.Logger.IsDebugEnabled)
                {
                    this.Logger.DebugFormat("ReadRegKeys: Version = {0}", VersionValue);
                }

                if (!string.IsNullOrEmpty(VersionValue))
                {
                    bool isSupported = CheckVersionSupported(VersionValue);
                    if (!isSupported)
                    {
                        if (this.Logger.IsWarnEnabled)
                        {
                            this.Logger.WarnFormat("ReadRegKeys-CheckVersionSupported:: This WSUS Server version '{0}' is NOT listed in the Supported Versions '{1}'", VersionValue, DiscoveryConfig.Instance.WSUSVersionsSupported);
                        }

                        ReportError = string.Format("WSUS Server version '{0}' on this device is not listed in the Supported Versions '{1}'",
                            VersionValue, DiscoveryConfig.Instance.WSUSVersionsSupported);
                    }
                }
                else
                {
                    // An empty or missing version is treated as an error, not as unsupported.
                    ReportError = "Not able to get the WSUS Server version";
                }
            }
            catch (Exception ex)
            {
                if (this.Logger.IsErrorEnabled)
                {
                    this.Logger.ErrorFormat("ReadRegKeys: Exception {0}", ex);
                }

                ReportError = string.Format("Exception: {0}", ex.Message);
            }

            return ReportError;
        }


        /// <summary>
        /// Splits the configured list on commas, dropping empty entries, and compares each trimmed
        /// entry to the server version with a case-insensitive exact match. For example, the list "
        /// x ,y" matches a server version of "Y".
        /// </summary>
        private bool CheckVersionSupported(string WSUSServerVersion)
        {
            bool _retVal = false;

            try
            {
                string[] supportedVersions = DiscoveryConfig.Instance.WSUSVersionsSupported.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);


                foreach (string supportedVersion in supportedVersions)
                {
                    if (supportedVersion.Trim().Equals(WSUSServerVersion, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _retVal = true;
                        
                        if (this.Logger.IsInfoEnabled)
                        {
                            this.Logger.InfoFormat("CheckVersionSupported:: This WSUS Server version '{0}' is supported", WSUSServerVersion);
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as one from calling Split on a null setting, makes the
                // result false and is logged only at info level.
                if (this.Logger.IsInfoEnabled)
                {
                    this.Logger.InfoFormat("CheckVersionSupported- Failed:: Exception '{0}'", ex);
                }
            }

            return _retVal;
        }
    }
}
