/*
 * Base class that gives linked entities a navigation to their AdrAdressen row.
 */
#nullable disable

namespace norlaLio.Models.Entities;

public class AdressVerknueft
{
    public AdrAdressen Adresse { get; set; }
}
