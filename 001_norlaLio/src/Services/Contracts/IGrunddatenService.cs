/*
 * Contract with a single async call that writes the DienstAktiv Grunddaten switch.
 */
using System.Threading.Tasks;

namespace norlaLio.Services.Contracts;

public interface IGrunddatenService
{
	Task WriteDienstAktivGrunddantenschalterAsync();
}
