/*
 * Contract that asynchronously loads the Adresskuerzel string of the Firmen address.
 */
using System.Threading.Tasks;


namespace norlaLio.Services.Contracts
{
    public interface IFirmenAdresseService
    {
        Task<string> LoadFirmenAdressKuerzelAsync();
    }
}
