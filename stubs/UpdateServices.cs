// Stand-in for the WSUS administration API (Microsoft.UpdateServices.Administration): a Windows server that
// commands other machines is not rebuilt here. The host adds in-process UpdateServer objects to AdminProxy.Servers;
// each holds a configuration state, a sync history and what a cleanup can remove. Only the members the plug-in calls.
using System;
using System.Collections.Generic;

namespace Microsoft.UpdateServices.Administration
{
    public static class AdminProxy
    {
        // The servers that can be reached, by name and port.
        public static readonly Dictionary<(string, int), UpdateServer> Servers = new Dictionary<(string, int), UpdateServer>();

        public static IUpdateServer GetUpdateServer()
        {
            return GetUpdateServer("localhost", false, 80);
        }

        public static IUpdateServer GetUpdateServer(string name, bool useSecureConnection, int port)
        {
            UpdateServer server;
            if (!Servers.TryGetValue((name, port), out server))
            {
                throw new System.Net.WebException(string.Format("Unable to connect to the remote server {0}:{1}", name, port));
            }
            return server;
        }
    }

    public interface IUpdateServer
    {
        IUpdateServerConfiguration GetConfiguration();
        ICleanupManager GetCleanupManager();
        ISubscription GetSubscription();
    }

    public interface IUpdateServerConfiguration
    {
        UpdateServerConfigurationState GetUpdateServerConfigurationState();
    }

    public enum UpdateServerConfigurationState
    {
        Ready,
        Busy
    }

    public interface ISubscription
    {
        SynchronizationInfoCollection GetSynchronizationHistory();
        ISynchronizationInfo GetLastSynchronizationInfo();
    }

    public class SynchronizationInfoCollection : List<ISynchronizationInfo>
    {
    }

    public interface ISynchronizationInfo
    {
        SynchronizationResult Result { get; }
        DateTime StartTime { get; }
        DateTime EndTime { get; }
        string Error { get; }
    }

    public class SynchronizationInfo : ISynchronizationInfo
    {
        public SynchronizationResult Result { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Error { get; set; } = "";
    }

    public enum SynchronizationResult
    {
        Succeeded,
        Failed,
        Unknown,
        Started,
        Running
    }

    public delegate void CleanupProgressEventHandler(object sender, CleanupEventArgs e);

    public class CleanupEventArgs : EventArgs
    {
        public string ProgressInfo { get; set; }
    }

    public interface ICleanupManager
    {
        event CleanupProgressEventHandler ProgressHandler;
        CleanupResults PerformCleanup(CleanupScope scope);
    }

    public class CleanupScope
    {
        public bool CleanupObsoleteComputers { get; set; }
        public bool CleanupObsoleteUpdates { get; set; }
        public bool CleanupUnneededContentFiles { get; set; }
        public bool DeclineExpiredUpdates { get; set; }
        public bool DeclineSupersededUpdates { get; set; }
        public bool CompressUpdates { get; set; }
    }

    public class CleanupResults
    {
        public long DiskSpaceFreed { get; set; }
        public int ExpiredUpdatesDeclined { get; set; }
        public int ObsoleteComputersDeleted { get; set; }
        public int ObsoleteUpdatesDeleted { get; set; }
        public int SupersededUpdatesDeclined { get; set; }
        public int UpdatesCompressed { get; set; }
    }

    public class UpdateServer : IUpdateServer, IUpdateServerConfiguration, ISubscription
    {
        public UpdateServerConfigurationState ConfigurationState = UpdateServerConfigurationState.Ready;

        // Newest first.
        public SynchronizationInfoCollection SynchronizationHistory = new SynchronizationInfoCollection();

        // What a cleanup can remove.
        public int ObsoleteComputers;
        public int ObsoleteUpdates;
        public int ExpiredUpdates;
        public int SupersededUpdates;
        public long UnneededContentBytes;
        public int UpdatesToCompress;

        public IUpdateServerConfiguration GetConfiguration()
        {
            return this;
        }

        public ICleanupManager GetCleanupManager()
        {
            return new CleanupManager(this);
        }

        public ISubscription GetSubscription()
        {
            return this;
        }

        public UpdateServerConfigurationState GetUpdateServerConfigurationState()
        {
            return ConfigurationState;
        }

        public SynchronizationInfoCollection GetSynchronizationHistory()
        {
            return SynchronizationHistory;
        }

        public ISynchronizationInfo GetLastSynchronizationInfo()
        {
            return SynchronizationHistory.Count > 0 ? SynchronizationHistory[0] : null;
        }
    }

    internal class CleanupManager : ICleanupManager
    {
        private readonly UpdateServer server;

        public CleanupManager(UpdateServer server)
        {
            this.server = server;
        }

        public event CleanupProgressEventHandler ProgressHandler;

        /// <summary>
        /// Each chosen option raises one progress event and reports the whole count the host set,
        /// which then drops to zero, so a second run returns zeros. The real cleanup manager works
        /// on the server's database and content files instead.
        /// </summary>
        public CleanupResults PerformCleanup(CleanupScope scope)
        {
            CleanupResults results = new CleanupResults();
            results.SupersededUpdatesDeclined = Take(scope.DeclineSupersededUpdates, "Declining superseded updates", ref server.SupersededUpdates);
            results.ExpiredUpdatesDeclined = Take(scope.DeclineExpiredUpdates, "Declining expired updates", ref server.ExpiredUpdates);
            results.ObsoleteUpdatesDeleted = Take(scope.CleanupObsoleteUpdates, "Deleting obsolete updates", ref server.ObsoleteUpdates);
            results.UpdatesCompressed = Take(scope.CompressUpdates, "Compressing updates", ref server.UpdatesToCompress);
            results.ObsoleteComputersDeleted = Take(scope.CleanupObsoleteComputers, "Deleting obsolete computers", ref server.ObsoleteComputers);
            results.DiskSpaceFreed = Take(scope.CleanupUnneededContentFiles, "Deleting unneeded content files", ref server.UnneededContentBytes);
            return results;
        }

        // Raises a progress event and removes what there is when the option is set.
        private T Take<T>(bool option, string progressInfo, ref T remaining)
        {
            if (!option)
            {
                return default(T);
            }
            if (ProgressHandler != null)
            {
                ProgressHandler(this, new CleanupEventArgs { ProgressInfo = progressInfo });
            }
            T taken = remaining;
            remaining = default(T);
            return taken;
        }
    }
}
