/*
 * Holds the seven WS_ values that the status monitor reports for one task. It packs them, with the
 * task ID and the current time, into a DTOResponse whose result is "200 " followed by NAME=value
 * pairs joined by "$$$$$".
 */
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace WSUSModule
{
    public class StatusMonitorScanDetails
    {
        /// <summary>
        /// Can only be set in the constructor and is read only by GetDTOResponse.
        /// </summary>
        private int taskID;

        public string WS_LASTSUCCESSFULSYNCHRONIZATION;
        public string WS_DAYSSINCE_LASTSUCCESSFULSYNCHRONIZATION;
        public string WS_LASTSYNCHRONIZATION;
        public string WS_LASTSYNCHRONIZATION_STATUS_DETAILS;
        public string WS_SYNCHRONIZATION_STATUS;
        public string WS_DETECTEDERRORMSG;
        public string WS_DETECTEDERROR;

        public StatusMonitorScanDetails(int taskID)
        {
            this.taskID = taskID;
        }

        /// <summary>
        /// Reads every value, including the private taskID, from the argument, not from this. A
        /// null field yields an empty "NAME=" pair. Example: "200
        /// WS_LASTSUCCESSFULSYNCHRONIZATION=…$$$$$WS_DAYSSINCE_LASTSUCCESSFULSYNCHRONIZATION=3$$$$$…$$$$$WS_DETECTEDERROR=…".
        /// </summary>
        public DTOResponse GetDTOResponse(StatusMonitorScanDetails scanDetails)
        {
            string result = string.Join("$$$$$",
                "WS_LASTSUCCESSFULSYNCHRONIZATION=" + scanDetails.WS_LASTSUCCESSFULSYNCHRONIZATION,
                "WS_DAYSSINCE_LASTSUCCESSFULSYNCHRONIZATION=" + scanDetails.WS_DAYSSINCE_LASTSUCCESSFULSYNCHRONIZATION,
                "WS_LASTSYNCHRONIZATION=" + scanDetails.WS_LASTSYNCHRONIZATION,
                "WS_LASTSYNCHRONIZATION_STATUS_DETAILS=" + scanDetails.WS_LASTSYNCHRONIZATION_STATUS_DETAILS,
                "WS_SYNCHRONIZATION_STATUS=" + scanDetails.WS_SYNCHRONIZATION_STATUS,
                "WS_DETECTEDERRORMSG=" + scanDetails.WS_DETECTEDERRORMSG,
                "WS_DETECTEDERROR=" + scanDetails.WS_DETECTEDERROR);

            return new DTOResponse(scanDetails.taskID.ToString(), Utility.GetCurrentTimeString(), "200 " + result);
        }
    }
}
