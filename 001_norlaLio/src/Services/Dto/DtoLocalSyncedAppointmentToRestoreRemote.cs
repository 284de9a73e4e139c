/*
 * Synced appointment whose Message gives the user-facing German explanation of why a remote change
 * was overwritten by the local appointment.
 */
namespace norlaLio.Services.Dto;

public class DtoLocalSyncedAppointmentToRestoreRemote : DtoLocalSyncedAppointment
{
    public string Message
    {
        // IsMobilerMonteurTermin is checked before SerieAlvedorId. A null or non-positive
        // SerieAlvedorId falls through to the approval message.
        get
        {
            if (IsMobilerMonteurTermin)
                return
                    "Die Änderung wurde durch den Termin aus ALVEDOR überschrieben, da der Termin aktuell an den Mobilen Monteur ausgegeben ist.";

            if (SerieAlvedorId > 0)
                return "Die Änderung wurde durch den Serientermin aus ALVEDOR überschrieben. Serientermine können nur im Hauptsystem angepasst werden.";

            // GenehmigungsPflichtig is never checked here, so this text is also returned when
            // neither earlier condition applies and that flag is false.
            return
                "Die Änderung wurde durch den Termin aus ALVEDOR überschrieben, da der Termin genehmigungspflichtig ist und bereits weiterverarbeitet wurde.";
        }
    }
}
