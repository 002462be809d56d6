// A short host that does the agent's part: sets this machine's stand-in state, loads a module from WSUSModule.dll
// by its class name, runs one task and prints what comes back.
// Usage: dotnet run --project example -- StatusMonitor|WSUSCleanupTask <taskID> [name=value ...]
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using Microsoft.UpdateServices.Administration;

namespace WSUSExample
{
    /// <summary>
    /// Plays the agent's part in one process. It sets the WSUS version and the supported list,
    /// registers an in-process server, turns the remaining arguments into task parameters and loads
    /// the named module by reflection. It then prints the module's direct response and everything
    /// the module queued on DataSender.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The module's class name and a numeric task ID are required; usage errors and unknown
            // modules both exit with code 2.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: <StatusMonitor|WSUSCleanupTask> <taskID> [name=value ...]");
                return 2;
            }

            // BasicConfigurator attaches a console appender to the entry assembly's repository, so
            // the log4net logger each NBaseModule gets in its constructor writes to the console.
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetEntryAssembly()));

            RegistryUtil.SetRegKey64(RegistryUtil.Hive.HKEY_LOCAL_MACHINE, @"SOFTWARE\Microsoft\Update Services\Server\Setup", "VersionString", "4.0.0.0");
            DiscoveryConfig.Instance.WSUSVersionsSupported = "3.2.7600.226, 3.2.7600.251, 4.0.0.0, 10.0.14393";

            // These are the amounts a cleanup can remove; 734003200 bytes is 700 × 1024 × 1024, or
            // 700 MiB of unneeded content.
            UpdateServer server = new UpdateServer { ObsoleteComputers = 3, ObsoleteUpdates = 12, ExpiredUpdates = 5, SupersededUpdates = 40, UnneededContentBytes = 734003200, UpdatesToCompress = 8 };
            // The history is read newest first (index 0 is the last synchronization), so this
            // success from three days ago counts as the last sync and the older failure comes
            // after it.
            server.SynchronizationHistory.Add(new SynchronizationInfo { Result = SynchronizationResult.Succeeded, StartTime = DateTime.UtcNow.AddDays(-3), EndTime = DateTime.UtcNow.AddDays(-3).AddMinutes(12) });
            server.SynchronizationHistory.Add(new SynchronizationInfo { Result = SynchronizationResult.Failed, StartTime = DateTime.UtcNow.AddDays(-4), EndTime = DateTime.UtcNow.AddDays(-4).AddMinutes(2), Error = "WebException" });
            // The key must match ("localhost", 80), the pair GetUpdateServer() and the
            // WSUSServerConfigData defaults use; any other key makes GetUpdateServer throw a
            // WebException.
            AdminProxy.Servers[("localhost", 80)] = server;

            Hashtable parameters = new Hashtable();
            for (int i = 2; i < args.Length; i++)
            {
                // A limit of 2 keeps later '=' signs in the value, so "a=b=c" gives a → "b=c". An
                // argument without '=' maps to an empty string, and a repeated name keeps its last
                // value.
                string[] pair = args[i].Split('=', 2);
                parameters[pair[0]] = pair.Length > 1 ? pair[1] : "";
            }

            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "WSUSModule.dll"));
            // Assembly.CreateInstance returns null when no type has this name, and casting null
            // gives null, so the check below catches unknown modules.
            NBaseModule module = (NBaseModule)plugin.CreateInstance("WSUSModule." + args[0]);
            if (module == null)
            {
                Console.Error.WriteLine("no module named " + args[0]);
                return 2;
            }

            // int.Parse throws on a non-numeric task ID. A null response is expected from the
            // cleanup module, which reports only through the queue.
            DTOResponse response = module.Execute(new DTORequest(int.Parse(args[1]), parameters));
            if (response != null)
            {
                Console.WriteLine("Response: task {0}, time {1}, result {2}", response.TaskID, response.Time, response.Result);
            }

            DTOResponse queued;
            // Drains the queue in FIFO order until TryDequeue finds it empty.
            while (DataSender.getInstance().Queue.TryDequeue(out queued))
            {
                foreach (T_RemoteExecutionTaskResult result in queued.TaskResults)
                {
                    Console.WriteLine("Queued: task {0} {1}", result.RemoteExecutionTaskID, result.Status);
                    // A null DeviceResults is replaced by an empty array so the loop is skipped.
                    foreach (T_ActivityResult device in result.DeviceResults ?? new T_ActivityResult[0])
                    {
                        // Only the T_ActivityResult3 subtype carries return_code; other results
                        // print "-".
                        T_ActivityResult3 device3 = device as T_ActivityResult3;
                        Console.WriteLine("  {0} {1} code {2}: {3}", device.DeviceURI, device.Status, device3 == null ? "-" : device3.return_code.ToString(), device.Message);
                    }
                }
            }
            return 0;
        }
    }
}
