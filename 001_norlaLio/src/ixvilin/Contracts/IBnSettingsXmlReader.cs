/*
 * Contract that returns a connection string for a given dbFamily string and Mandant.
 */
namespace norlaLio.ixvilin.Contracts;

public interface IBnSettingsXmlReader
{
	string ReadConnectionstring(string dbFamily, string mandant);
}
