/*
 * Async service contract that loads an address DTO by its Adresskuerzel and an Ansprechpartner DTO
 * by its integer id.
 */
using norlaLio.Services.Dto;
using System.Threading.Tasks;

namespace norlaLio.Services.Contracts
{
    public interface IAdresseService
    {
        Task<DtoAdresse> LoadAdresseAsync(string adresskuerzel);
        Task<DtoAnsprechpartner> LoadAnsprechpartnerAsync(int ansprechpartnerId);
    }
}
