/*
 * Looks up a connection string in bnSettings.xml. It finds mandant elements whose id matches the
 * requested mandant and, inside them, dbfamilie/section elements whose name matches the database
 * family. It returns the first non-empty pfad attribute it finds. Both comparisons ignore case
 * under the current culture.
 */
using System.Xml;
using norlaLio.ixvilin.Contracts;
using norlaLio.Config.Contracts;

namespace norlaLio.ixvilin;

public class BnSettingsXmlReader : IBnSettingsXmlReader
{
    private readonly IIxviLinConfiguration _ixviLinConfiguration;

    public BnSettingsXmlReader(IIxviLinConfiguration ixviLinConfiguration)
    {
        _ixviLinConfiguration = ixviLinConfiguration;
    }

    public string ReadConnectionstring(string dbFamily, string mandant)
    {
        var doc = new XmlDocument();
        // A null resolver keeps the loader from fetching external DTDs or entities that the file
        // refers to.
        doc.XmlResolver = null;
        
        doc.Load(Path.Combine( _ixviLinConfiguration.Path, "bnSettings.xml"));

        // A null or empty mandant falls back to the mandant element with id default.
        if (string.IsNullOrEmpty(mandant))
        {
            mandant = "default";
        }

        string? connectionstring = "";

        foreach (XmlNode? mdNode in doc.GetElementsByTagName("mandant"))
        {
            if (!string.Equals((string?) mdNode?.Attributes?["id"]?.Value, mandant, StringComparison.CurrentCultureIgnoreCase))
            {
                continue;
            }
            var sectionNodes = mdNode?.SelectNodes("dbfamilie/section");
            if (sectionNodes != null)
                foreach (XmlNode? secNode in sectionNodes)
                {
                    if (string.Equals((string?) secNode?.Attributes?["name"]?.Value, dbFamily, StringComparison.CurrentCultureIgnoreCase))
                    {
                        connectionstring = (string?) secNode?.Attributes?["pfad"]?.Value;
                        // A matching section with an empty pfad is skipped, and the search goes
                        // on, including through later mandant elements with the same id.
                        if (!string.IsNullOrEmpty(connectionstring))
                        {
                            return connectionstring;
                        }
                    }
                }
        }
        // Reached only when no matching section had a non-empty pfad, so the lookup ends in an
        // exception instead of returning an empty string.
        if (string.IsNullOrEmpty(connectionstring))
        {
            throw new Exception($"Kein ConnectionString für '{dbFamily}' und mandant '{mandant}' gefunden");
        }

        return connectionstring;
    }
}
