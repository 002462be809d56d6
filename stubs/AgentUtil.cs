// Stand-in for the agent framework's utilities (dradaria.agent.framework.util).
// There is no Windows registry here: RegistryUtil keeps in memory the values that the host sets.
using System;
using System.Collections.Generic;

namespace dradaria.agent.framework.util
{
    public static class RemoteExecutionTaskKeys
    {
        public const string REMOTE_EXECUTION_TASK_IN_PROGRESS = "IN_PROGRESS";
        public const string REMOTE_EXECUTION_TASK_COMPLETED = "COMPLETED";
        public const string REMOTE_EXECUTION_TASK_FAILED = "FAILED";
        public const string REMOTE_EXECUTION_TASK_SCHEDULED = "SCHEDULED";

        public const string T_ACTIVITY_IN_PROGRESS = "IN_PROGRESS";
        public const string T_ACTIVITY_SUCCESS = "SUCCESS";
        public const string T_ACTIVITY_FAILED = "FAILED";
        public const string T_ACTIVITY_SCHEDULED = "SCHEDULED";

        public const int T_ACTIVITY_SUCCESS_CODE = 0;
        public const int T_ACTIVITY_FAILURE_CODE = 1;

        public const string IP_127_0_0_1 = "127.0.0.1";
    }

    public static class Utility
    {
        public static string GetCurrentTimeString()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    public static class RegistryUtil
    {
        public enum Hive
        {
            HKEY_LOCAL_MACHINE
        }

        private static readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Set by the host; a null value reads as absent.
        public static void SetRegKey64(Hive hive, string key, string valueName, object value)
        {
            values[PathOf(hive, key, valueName)] = value;
        }

        public static string ReadRegKey64(Hive hive, string key, string valueName)
        {
            object value;
            return values.TryGetValue(PathOf(hive, key, valueName), out value) ? Convert.ToString(value) : null;
        }

        private static string PathOf(Hive hive, string key, string valueName)
        {
            return hive + "\\" + key + "\\" + valueName;
        }

        public static string ReadRegKey64Numeric(Hive hive, string key, string valueName)
        {
            return ReadRegKey64(hive, key, valueName);
        }
    }
}
