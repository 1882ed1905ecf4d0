// Stand-in for RSM's configuration: the queues and their cluster configurations come from RsmQueues.json
// beside the program (setting RsmQueuesFile names another file).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Data;
using Melmedex.Rsm.ManagementUtilities;
using Melmedex.Rsm.Utilities.ApplicationConfiguration;

namespace Melmedex.Rsm.Client.Core
{
    public interface IConfiguredQueue
    {
        string Name { get; }

        string ClusterConfigurationName { get; }
    }

    public class ConfigurationServicesFactory
    {
        public static ConfigurationServices Create(IUserContext context)
        {
            return new ConfigurationServices();
        }
    }

    public class ConfigurationServices
    {
        internal ConfigurationServices()
        {
        }

        public ReadOnlyCollection<IConfiguredQueue> GetConfiguredQueues(bool refresh)
        {
            return ClusterConfigurationManager.Queues.Cast<IConfiguredQueue>().ToList().AsReadOnly();
        }
    }
}

namespace Melmedex.Rsm.ManagementUtilities
{
    public enum FileTransferOption
    {
        /// <summary>
        /// RSM copies the files between the client folder and the job's own folder.
        /// </summary>
        Copy,

        /// <summary>
        /// No transfer: the cluster shares the client folder.
        /// </summary>
        No,

        CopyNone = No
    }

    /// <summary>
    /// A queue and its cluster configuration, as the settings file holds them.
    /// </summary>
    public class ClusterConfiguration : IConfiguredQueue
    {
        public string Name { get; set; }

        public string ClusterConfigurationName { get; set; }

        public FileTransferOption FileTransferOption { get; set; }

        public string LocalScratchDirectory { get; set; }
    }

    public static class ConfigurationManagerFactory
    {
        public static ClusterConfigurationManager CreateForClusters()
        {
            return new ClusterConfigurationManager();
        }

        public static ClusterConfigurationManager CreateForClusters(string userIdentifier, string serviceHost)
        {
            return new ClusterConfigurationManager();
        }
    }

    public class ClusterConfigurationManager
    {
        private static readonly Lazy<List<ClusterConfiguration>> Settings = new Lazy<List<ClusterConfiguration>>(() =>
            JsonSerializer.Deserialize<List<ClusterConfiguration>>(
                File.ReadAllText(AppSettingsConfiguration.ClientSettings.TryGet("RsmQueuesFile", Path.Combine(AppContext.BaseDirectory, "RsmQueues.json"))),
                new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } }));

        internal ClusterConfigurationManager()
        {
        }

        internal static List<ClusterConfiguration> Queues => Settings.Value;

        public ClusterConfiguration GetClusterConfigFromQueueName(string queue)
        {
            return FindQueue(queue);
        }

        internal static ClusterConfiguration FindQueue(string queue)
        {
            return Queues.FirstOrDefault(q => q.Name == queue) ?? throw new InvalidOperationException("Unknown queue: " + queue);
        }
    }
}

namespace Melmedex.Rsm.Client.gRPC.Utilities
{
    public static class GrpcUtilities
    {
        /// <summary>
        /// The context of the remote gateway (DCG). The gateway is not rebuilt here, so there is none: null.
        /// </summary>
        public static IUserContext CreateDefaultContext()
        {
            return null;
        }
    }
}
