/*
 * Decides whether an appointment needs approval. Urlaub entries always do, Krank entries only
 * under the conditions below, and all other types never do.
 */
using norlaLio.Models.Enum;
using ralleMex.Models;

namespace norlaLio.Models;

static class MontStgTermineExtension
{
    public static bool IsGenehmigungspflichtig(this MontStrgTermine e)
    {
        if (e.Typ == TerminTyp.Urlaub) return true;

        // Example: Weiterverarbeitet 1 is enough by itself, and Kurzbezeichnung "x ##GENEHMIGT"
        // also matches because case is ignored.
        if (e.Typ == TerminTyp.Krank) return e.Weiterverarbeitet == 1 || (!string.IsNullOrEmpty(e.Kurzbezeichnung) && e.Kurzbezeichnung.Contains("##genehmigt", StringComparison.CurrentCultureIgnoreCase));

        return false;
    }
}
