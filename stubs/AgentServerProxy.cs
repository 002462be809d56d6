// Stand-in for the agent framework's server proxy types (dradaria.agent.framework.serverproxy) and its
// DataSender (dradaria.agent.framework.rpc): the queue is kept for the host to read, nothing is sent anywhere.
using System;
using System.Collections.Concurrent;
using dradaria.agent.framework;

namespace dradaria.agent.framework.serverproxy
{
    public class T_RemoteExecutionTaskResult
    {
        public int RemoteExecutionTaskID;
        public string Status;
        public T_ActivityResult[] DeviceResults;
    }

    public class T_ActivityResult
    {
        public string DeviceURI;
        public string Status;
        public string Message;
    }

    public class T_ActivityResult3 : T_ActivityResult
    {
        public int return_code;
        public DateTime start_time;
        public DateTime finish_time;
    }
}

namespace dradaria.agent.framework.rpc
{
    public class DataSender
    {
        private static readonly DataSender instance = new DataSender();

        public static DataSender getInstance()
        {
            return instance;
        }

        // What the modules queued for submission, in order; read by the host.
        public ConcurrentQueue<DTOResponse> Queue { get; } = new ConcurrentQueue<DTOResponse>();

        public void EnqueueForSubmit(DTOResponse response, int taskID)
        {
            Queue.Enqueue(response);
        }
    }
}
