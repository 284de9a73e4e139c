/*
 * Builds SQL Server connection strings for the data contexts in three steps. The context type
 * picks a database family. The family picks the source: bnContrl.ini for user data, or
 * bnSettings.xml per mandant for the others. The pipe-separated source string is then turned into
 * a connection string. Passwords are masked in the log lines, first as field 5 of the source
 * string and then as the Password= value of the result.
 */
using System.Text.RegularExpressions;
using norlaLio.ixvilin.Contracts;
using norlaLio.ixvilin.Enum;
using norlaLio.Models.Context;
using ralleMex.Models;
using Microsoft.Extensions.Logging;

namespace norlaLio.ixvilin;

/// <summary>
/// Turns pipe-separated connection strings from the business software into SQL Server strings.
/// Field 1 is the server, field 2 the database, field 4 the user and field 5 the password. For
/// example, "x|SRV|DB|y|sa|pw" becomes Server=SRV;Database=DB;User
/// Id=sa;Password=pw;Language=German;TrustServerCertificate=False;Encrypt=true;
/// </summary>
public class SqlConnectionStringService : ISqlConnectionStringService
{
    /// <summary>
    /// Fallback credentials, used when the source string has fewer than five fields.
    /// </summary>
    protected const string AdminUser = "kwpadmin";
    protected const string AdminPassword = "<admin-password>";

    private readonly IBnSettingsXmlReader _bnSettingsXmlReader;
    private readonly IBnControlIniReader _bnControlIniReader;
    private readonly ILogger<SqlConnectionStringService> _logger;

    public SqlConnectionStringService(
        IBnSettingsXmlReader bnSettingsXmlReader,
        ILogger<SqlConnectionStringService> logger, 
        IBnControlIniReader bnControlIniReader)
    {
        _bnSettingsXmlReader = bnSettingsXmlReader;
        _logger = logger;
        _bnControlIniReader = bnControlIniReader;
    }

    /// <summary>
    /// Public entry point: the generic type decides the family, so a context type missing from
    /// GetDatebaseFamily throws.
    /// </summary>
    public string GetConnnectionstring<T>(string mandant)
        where T : AlvedorContextBase<T>
    {
        return GetConnnectionstring(GetDatebaseFamily<T>(), mandant);
    }

    private string GetConnnectionstring(string connectionIxvilinStyle)
    {
        _logger.LogTrace("{Method}({param1})", nameof(GetConnnectionstring), MaskPassword(connectionIxvilinStyle));
        var (databaseServer, database) = GetServerAndDatabase(connectionIxvilinStyle);
        var (username, password) = GetUsernameAndPassword(connectionIxvilinStyle);
        // An empty username, as in "x|SRV|DB|y|", selects Windows authentication. Missing fields
        // never do, since they fall back to AdminUser.
        var connectionstring = string.IsNullOrEmpty(username)
            ? $"Server={databaseServer};Database={database};Trusted_Connection=yes;"
            : $"Server={databaseServer};Database={database};User Id={username};Password={password};";
        // The German language setting and the encryption options are appended to every connection
        // string, whichever authentication is used; the server's certificate must be trusted.
        connectionstring = $"{connectionstring}Language=German;TrustServerCertificate=False;Encrypt=true;";
        return connectionstring;
    }

    private (string username, string password) GetUsernameAndPassword(string connectionIxvilinStyle)
    {
        _logger.LogTrace("{Method}({param1})", nameof(GetUsernameAndPassword), MaskPassword(connectionIxvilinStyle));
        var splittedConnectionstring = connectionIxvilinStyle.Split('|');
        string username;
        string password;
        // For example, "x|SRV|DB" has three fields and gets the admin credentials. "x|SRV|DB|y|sa"
        // has five fields, so the user is sa and the password is empty.
        if (splittedConnectionstring.Length < 5)
        {
            username = AdminUser;
            password = AdminPassword;
        }
        else
        {
            username = splittedConnectionstring[4];
            password = splittedConnectionstring.Length > 5 ? splittedConnectionstring[5] : string.Empty;
        }
        return (username, password);
    }

    protected (string, string) GetServerAndDatabase(string connectionIxvilinStyle)
    {
        _logger.LogTrace("{Method}({param1})", nameof(GetServerAndDatabase), MaskPassword(connectionIxvilinStyle));
        // Fields 1 and 2 must exist. A string with fewer than three fields, including an empty
        // one, throws IndexOutOfRangeException.
        var splittedConnectionstring = connectionIxvilinStyle.Split('|');
        var databaseServer = splittedConnectionstring[1];
        var database = splittedConnectionstring[2];
        return (databaseServer, database);
    }

    /// <summary>
    /// For example, "x|SRV|DB|y|sa|pw" is logged as "x|SRV|DB|y|sa|***". Null or empty input is
    /// returned unchanged.
    /// </summary>
    private static string MaskPassword(string connectionIxvilinStyle)
    {
        if (string.IsNullOrEmpty(connectionIxvilinStyle))
        {
            return connectionIxvilinStyle;
        }
        var parts = connectionIxvilinStyle.Split('|');
        if (parts.Length > 5)
        {
            parts[5] = "***";
        }
        return string.Join('|', parts);
    }

    private static DatebaseFamily GetDatebaseFamily<T>() where T : AlvedorContextBase<T>
    {
        DatebaseFamily dbFamily;
        // The enum name of each family later serves as the section name searched in
        // bnSettings.xml, so the two must match, ignoring case.
        if (typeof(T) == typeof(UserContext))
        {
            dbFamily = DatebaseFamily.Benutzerdaten;
        }
        else if (typeof(T) == typeof(TerminContext))
        {
            dbFamily = DatebaseFamily.Termindaten;
        }
        else if(typeof(T) == typeof(GrunddatenContext))
        {
            dbFamily = DatebaseFamily.Grunddaten;
        }
        else if (typeof(T) == typeof(PersonalContext))
        {
            dbFamily = DatebaseFamily.Personal;
        }
        else if (typeof(T) == typeof(MontageauftragsJournalContext))
        {
            dbFamily = DatebaseFamily.Montageauftragsjournal;
        }
        else if (typeof(T) == typeof(AdressContext))
        {
            dbFamily = DatebaseFamily.Adressen;
        }
        else
        {
            throw new Exception($"Keine Db-Familie für Context {typeof(T)} gefunden.");
        }

        return dbFamily;
    }

    private string GetConnnectionstring(DatebaseFamily dbFamily, string mandant)
    {
        _logger.LogTrace("{Method}({param1}, {param2})", nameof(GetConnnectionstring), dbFamily, mandant);
        string connectionIxvilinStyle;
        // User data ignores mandant and is read from the INI file. All other families are looked
        // up per mandant in the XML.
        if (dbFamily == DatebaseFamily.Benutzerdaten)
        {
            connectionIxvilinStyle = _bnControlIniReader.ReadBenutzerdatenConnectionstring();
            _logger.LogDebug("Ermittelter Connectionstring zur Benutzerdatenbank: {0}", MaskPassword(connectionIxvilinStyle));
        }
        else
        {
            connectionIxvilinStyle = 
                _bnSettingsXmlReader.ReadConnectionstring(dbFamily.ToString(),
                    mandant);
        }

        var sqlConnectionstring = GetConnnectionstring(connectionIxvilinStyle);
        // Replaces everything after Password= up to the next semicolon with ***, so the final
        // string can be written to the debug log.
        var loggedConnectionstring = Regex.Replace(sqlConnectionstring, "Password=[^;]*", "Password=***");
        _logger.LogDebug($"Connectionstring für mandant:'{mandant}' {dbFamily}: '{loggedConnectionstring}'");
        return sqlConnectionstring;
    }
}
