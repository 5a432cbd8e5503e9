/*
 * Keeps the server configuration both as a JSON file and as an in-memory ServerConfig, guarded by
 * one lock. The constructor picks a per-platform folder and loads the file, writing a default one
 * first if none exists. TryUpdate writes a backup of the current settings, writes the new file and
 * reloads it through TryLoad. Every successful load replaces CurrentConfiguration and raises
 * CurrentConfigurationChanged, and GetCurrentConfigClone gives callers a separate copy to edit and
 * pass back.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace OrionIntegration.Configuration
{
    public class AppConfiguration : IConfigurationManager, IConfigurationProvider
    {
        #region IConfigurationManager

        public event EventHandler? CurrentConfigurationChanged;

        private Microsoft.Extensions.Logging.ILogger<IConfigurationManager> Logger { get; }

        public ServerConfig CurrentConfiguration
        {
            get
            {
                lock (_syncRoot)
                    return _currentConfiguration;
            }
            private set
            {
                // The event is raised while _syncRoot is held; because Monitor locks are
                // reentrant, handlers on the same thread can still read CurrentConfiguration,
                // while other threads wait until the handlers finish.
                lock (_syncRoot)
                {
                    _currentConfiguration = value;
                    CurrentConfigurationChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        #endregion

        public AppConfiguration(ILogger<IConfigurationManager> logger)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));

            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

            // On Windows the folder sits under the ProgramData directory; elsewhere it is under
            // /var/cache, with the whole path lowercased.
            string folder = Path.Combine(isWindows? Environment.GetEnvironmentVariable("ProgramData") : "/var/cache", "Torlarex", "OrionIntegration");
            folder = isWindows ? folder : folder.ToLower();

            ConfigFileName = Path.Combine(folder, "server_config.json");
            BackupConfigFileName = Path.Combine(folder, "server_config_backup.json");

            // A configuration that cannot be read or created makes construction fail, so no
            // instance exists without a loaded configuration.
            if (!TryLoad())
                throw new InvalidOperationException($"Configuration file '{ConfigFileName}' could not be loaded");
        }

        private readonly object _syncRoot = new object();
        private ServerConfig? _currentConfiguration;
        private readonly IConfigurationFile<ServerConfig> _file = new JsonServerConfig();

        protected virtual string ConfigFileName { get; }
        protected virtual string BackupConfigFileName { get; }

        public bool TryLoad()
        {
            lock (_syncRoot)
            {
                try
                {
                    EnsureDirectory();

                    if (!File.Exists(ConfigFileName))
                    {
                        var defaultConfig = CreateDefaultConfigurationFile();
                        _file.WriteConfiguration(ConfigFileName, defaultConfig);
                    }

                    var configuration = _file.ReadConfiguration(ConfigFileName);
                    FixConfigOnLoad(configuration);

                    CurrentConfiguration = configuration;
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.LogInformation("TryLoad error: {ex}", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Hook for subclasses to adjust the freshly read configuration before it becomes current.
        /// </summary>
        protected virtual void FixConfigOnLoad(ServerConfig config) { }

        public virtual bool TryUpdate(ServerConfig newConfiguration)
        {
            lock (_syncRoot)
            {
                // This is a reference comparison: passing the current instance back is rejected,
                // so edits must be made on a copy such as the one GetCurrentConfigClone returns.
                if (CurrentConfiguration == newConfiguration)
                    throw new InvalidOperationException("Use different object to update configuration!");
                try
                {
                    EnsureDirectory();

                    _file.WriteConfiguration(BackupConfigFileName, CurrentConfiguration);
                    _file.WriteConfiguration(ConfigFileName, newConfiguration);
                    // The new configuration is read back from disk rather than stored directly, so
                    // CurrentConfiguration becomes a freshly deserialized object, not the one
                    // passed in.
                    return TryLoad();
                }
                catch (Exception ex)
                {
                    Logger.LogInformation("TryUpdate error: {ex}", ex);
                    return false;
                }
            }
        }

        public ServerConfig GetCurrentConfigClone()
        {
            lock (_syncRoot)
                return _file.CloneConfiguration(CurrentConfiguration);
        }

        private void EnsureDirectory()
        {
            string? directory = Path.GetDirectoryName(ConfigFileName);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        protected virtual ServerConfig CreateDefaultConfigurationFile() => new ServerConfig();
    }
}
