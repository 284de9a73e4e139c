using norlaLio.Models.Context;

namespace norlaLio.ixvilin.Contracts
{
    public interface ISqlConnectionStringService
    {
        /// <summary>
        /// T must be a context type deriving from AlvedorContextBase of itself.
        /// </summary>
        string GetConnnectionstring<T>(string mandant) where T : AlvedorContextBase<T>;
    }
}
