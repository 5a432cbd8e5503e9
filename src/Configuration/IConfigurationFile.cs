/*
 * Declares the configuration contracts. One is a file reader, writer and cloner that is generic
 * over the configuration type. Another is a read-only provider of the current ServerConfig with an
 * event that signals when it is replaced. The last is a manager that extends the provider with
 * loading, cloning and updating.
 */
using System.Xml.Serialization;

namespace OrionIntegration.Configuration;

internal interface IConfigurationFile<TConfig>
{
	void WriteConfiguration(string fileName, TConfig configuration);

	TConfig ReadConfiguration(string fileName);

	TConfig CloneConfiguration(TConfig configuration);
}

public interface IConfigurationProvider
{
	ServerConfig CurrentConfiguration { get; }

	event EventHandler CurrentConfigurationChanged;
}

public interface IConfigurationManager : IConfigurationProvider
{
	ServerConfig GetCurrentConfigClone();

	bool TryLoad();

	bool TryUpdate(ServerConfig newConfiguration);
}
