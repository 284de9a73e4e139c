/*
 * Reads connection strings from bnSettings.xml: the section for a database family, chosen by the
 * Mandant, holds a pipe-separated pfad. Field 1 is the server, field 2 the database, and fields 4
 * and 5 the SQL login. Each test writes the file into its own temporary folder and builds
 * SqlConnectionStringService over readers pointed at that folder.
 */
using Microsoft.Extensions.Logging.Abstractions;
using norlaLio.Config;
using norlaLio.ixvilin;
using norlaLio.Models.Context;
using ralleMex.Models;

namespace norlaLio.Tests;

/// <summary>
/// Connection strings of the database families, read from bnSettings.xml for the Mandant.
/// </summary>
public class ConnectionStringTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, which Dispose
    /// removes with its contents.
    /// </summary>
    private readonly string _ixviLinPath = Directory.CreateTempSubdirectory("norlaLioIxviLin").FullName;

    public void Dispose() => Directory.Delete(_ixviLinPath, true);

    private SqlConnectionStringService Service()
    {
        // The file is rewritten on every call. Mandant M2 lists the Termindaten family twice in
        // different case, the first with an empty pfad.
        File.WriteAllText(Path.Combine(_ixviLinPath, "bnSettings.xml"), """
            <settings>
              <mandant id="default">
                <dbfamilie>
                  <section name="Termindaten" pfad="x|SRV1|TERMINE|y|sa|geheim" />
                  <section name="Personal" pfad="x|SRV1|PERSONAL" />
                </dbfamilie>
              </mandant>
              <mandant id="M2">
                <dbfamilie>
                  <section name="termindaten" pfad="" />
                  <section name="TERMINDATEN" pfad="x|SRV2|TERMINE2|y|" />
                </dbfamilie>
              </mandant>
            </settings>
            """);
        var configuration = new IxviLinConfiguration { Path = _ixviLinPath };
        return new SqlConnectionStringService(new BnSettingsXmlReader(configuration), NullLogger<SqlConnectionStringService>.Instance,
            new BnControlIniReader(configuration));
    }

    [Fact]
    public void DefaultMandantGivesSqlLoginFromPipeFields()
    {
        // A null Mandant selects id "default"; "x|SRV1|TERMINE|y|sa|…" gives server SRV1, database
        // TERMINE and the login from fields 4 and 5.
        Assert.Equal("Server=SRV1;Database=TERMINE;User Id=sa;Password=geheim;Language=German;TrustServerCertificate=False;Encrypt=true;",
            Service().GetConnnectionstring<TerminContext>(null!));
    }

    [Fact]
    public void MandantMatchesIgnoringCaseAndSkipsEmptySections()
    {
        // "m2" finds id M2 and section "TERMINDATEN" after the empty "termindaten" is skipped; its
        // fifth field is empty, so a trusted connection is used instead of a login.
        Assert.Equal("Server=SRV2;Database=TERMINE2;Trusted_Connection=yes;Language=German;TrustServerCertificate=False;Encrypt=true;",
            Service().GetConnnectionstring<TerminContext>("m2"));
    }

    [Fact]
    public void FewerThanFiveFieldsUseTheAdminLogin()
    {
        // An empty Mandant also selects the default; "x|SRV1|PERSONAL" has only three fields, so
        // the login kwpadmin is filled in.
        Assert.StartsWith("Server=SRV1;Database=PERSONAL;User Id=kwpadmin;", Service().GetConnnectionstring<PersonalContext>(""));
    }

    [Fact]
    public void MissingFamilyThrows()
    {
        // AdressContext looks for the family "Adressen", which M2 lacks; the message quotes the
        // Mandant as passed.
        var exception = Assert.Throws<Exception>(() => Service().GetConnnectionstring<AdressContext>("M2"));
        Assert.Equal("Kein ConnectionString für 'Adressen' und mandant 'M2' gefunden", exception.Message);
    }
}
