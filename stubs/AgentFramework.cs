// Stand-in for the agent framework (dradaria.agent.framework), the host that loads the plug-in's modules.
// Only the members the plug-in calls; the host (the example program, the tests) makes the requests and reads the responses.
using System.Collections;
using dradaria.agent.framework.serverproxy;
using log4net;

namespace dradaria.agent.framework
{
    public abstract class NBaseModule
    {
        protected string moduleName;

        protected NBaseModule()
        {
            Logger = LogManager.GetLogger(GetType());
        }

        protected ILog Logger { get; private set; }

        public abstract DTOResponse Execute(DTORequest taskParameter);
    }

    public class DTORequest
    {
        private readonly Hashtable taskParameters;

        public DTORequest(int taskID, Hashtable taskParameters)
        {
            TaskID = taskID;
            this.taskParameters = taskParameters;
        }

        public int TaskID { get; private set; }

        public Hashtable getTaskParameter()
        {
            return taskParameters;
        }
    }

    public class DTOResponse
    {
        public DTOResponse(T_RemoteExecutionTaskResult[] results, int taskID)
        {
            TaskResults = results;
            TaskID = taskID.ToString();
        }

        public DTOResponse(string taskID, string time, string result)
        {
            TaskID = taskID;
            Time = time;
            Result = result;
        }

        public string TaskID { get; private set; }

        public string Time { get; private set; }

        public string Result { get; private set; }

        public T_RemoteExecutionTaskResult[] TaskResults { get; private set; }
    }

    public class DiscoveryConfig
    {
        public static DiscoveryConfig Instance { get; } = new DiscoveryConfig();

        // Comma-separated list of the WSUS versions the agent supports, set by the host.
        public string WSUSVersionsSupported { get; set; } = "";
    }
}
