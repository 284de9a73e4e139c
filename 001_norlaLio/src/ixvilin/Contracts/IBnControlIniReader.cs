/*
 * Contract that returns the Benutzerdaten connection string as a plain string.
 */
namespace norlaLio.ixvilin.Contracts
{
    public interface IBnControlIniReader
    {
        string ReadBenutzerdatenConnectionstring();
    }
}
