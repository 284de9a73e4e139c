/*
 * Local appointment transfer object with times, texts, address, contact person and reminder data,
 * plus content-based equality. EditDate falls back to CreateDate when the stored edit date is
 * null-free but before 1900-01-02. ReminderMinutesBeforeStart is not stored; it is derived from
 * ReminderDateTime and Beginn, so Beginn must be set before minutes are assigned. Equals and
 * GetHashCode use the same property list, so equal objects hash alike.
 */
using norlaLio.Models.Enum;
using norlaLio.Services.Enum;

namespace norlaLio.Services.Dto;

public class DtoLocalAppointment
{
    /// <summary>
    /// Backing field for EditDate. Equals and GetHashCode read it directly, so the CreateDate
    /// fallback never affects them.
    /// </summary>
    private DateTime? _editDate;

    /// <summary>
    /// Strings not listed here, such as Adresskuerzel and Vorgangsnummer, stay null rather than
    /// empty. Setting ReminderMinutesBeforeStart to null clears ReminderDateTime.
    /// </summary>
    public DtoLocalAppointment()
    {
        TerminId = 0;
        User = null;
        Beginn = DateTime.MinValue;
        Ende = DateTime.MinValue;
        Betreff = "";
        Zusatzinfo = "";
        CreateDate = DateTime.MinValue;
        CreateUser = "";
        EditDate = DateTime.MinValue;
        EditUser = "";
        IsPrivate = false;
        IsReminderSet = false;
        ReminderMinutesBeforeStart = null;
    }

    public int TerminId { get; set; }
    public DtoTerminSyncUser User { get; set; }
    public bool IsMobilerMonteurTermin { get; set; }
    public bool GenehmigungsPflichtig { get; set; }
    public LocalAppointmentChangeType ChangeType { get; set; }
    public DateTime Beginn { get; set; }
    public DateTime Ende { get; set; }
    public TerminTyp TerminTyp { get; set; }
    public string Betreff { get; set; }
    public string Zusatzinfo { get; set; }
    public string Adresskuerzel { get; set; }
    public string Vorgangsnummer { get; set; }
    public bool IsIntern { get; set; }
    public string WartungsAuftragsnummer { get; set; }
    public DateTime? CreateDate { get; set; }
    public string CreateUser { get; set; }
    public string EditUser { get; set; }
    public bool IsPrivate { get; set; }
    public int? AnsprechpartnerId { get; set; }
    public int? SerieAlvedorId { get; set; }
    public DtoAnsprechpartner Ansprechpartner { get; set; }
    public DtoAdresse Adresse { get; set; }

    public DateTime? EditDate
    {
        // Dates before 1900-01-02, such as DateTime.MinValue from the constructor, return
        // CreateDate. A null _editDate makes the lifted comparison false, so null is returned
        // unchanged.
        get => _editDate < new DateTime(1900, 1, 2) ? CreateDate : _editDate;
        set => _editDate = value;
    }

    public DateTime? ReminderDateTime { get; set; }

    public int? ReminderMinutesBeforeStart
    {
        get
        {
            // Constants.MontStrgTermineDefaultDate and anything earlier count as no reminder.
            if (ReminderDateTime is null || ReminderDateTime <= Constants.MontStrgTermineDefaultDate) return null;

            var returnValue = new TimeSpan();
            // Reminder times after the default date but not after 2000-01-01 leave the span at
            // zero and give 0. Example: Beginn 10:00 and reminder 09:45 give 15 minutes.
            if (ReminderDateTime > new DateTime(2000, 1, 1)) returnValue = Beginn - (DateTime)ReminderDateTime;

            // Convert.ToInt32 rounds to the nearest integer, with halves going to the even one:
            // 1.5 minutes gives 2 and 2.5 gives 2. A reminder after Beginn gives a negative span,
            // which is reported as 0.
            var timeSpan = Convert.ToInt32(returnValue.TotalMinutes);
            return timeSpan > 0 ? timeSpan : 0;
        }
        set
        {
            // Assigning null removes the reminder completely.
            if (!value.HasValue)
            {
                ReminderDateTime = null;
                return;
            }

            var minutesBeforeBeginn = Convert.ToDouble(value.Value);

            // A value only takes effect while no reminder time exists. If ReminderDateTime is
            // already set, assigning minutes changes nothing. Example: Beginn 10:00 and value 30
            // give 09:30.
            if (ReminderDateTime is null)
                ReminderDateTime = Beginn.AddMinutes(-minutesBeforeBeginn);
        }
    }

    public bool IsReminderSet { get; set; }
    public List<DtoAlvedorUser> AppointmentParticipants { get; set; }

    public override bool Equals(object obj)
    {
        // The exact type check means a base instance never equals a derived
        // DtoLocalSyncedAppointment, even when every shared field matches.
        if (obj is null || GetType() != obj.GetType()) return false;

        if (ReferenceEquals(this, obj)) return true;

        var other = (DtoLocalAppointment)obj;
        return Equals(other);
    }

    /// <summary>
    /// Compares the raw _editDate, not the CreateDate fallback. User, TerminTyp,
    /// GenehmigungsPflichtig, SerieAlvedorId and AppointmentParticipants take no part.
    /// </summary>
    protected bool Equals(DtoLocalAppointment other)
    {
        // Adresse and Ansprechpartner are compared through their own Equals overrides, or by
        // reference when those types define none.
        return _editDate == other._editDate &&
               TerminId == other.TerminId &&
               Beginn.Equals(other.Beginn) &&
               Ende.Equals(other.Ende) &&
               Betreff == other.Betreff &&
               Zusatzinfo == other.Zusatzinfo &&
               CreateDate == other.CreateDate &&
               CreateUser == other.CreateUser &&
               EditUser == other.EditUser &&
               IsPrivate == other.IsPrivate &&
               Equals(Adresse, other.Adresse) &&
               IsReminderSet == other.IsReminderSet &&
               IsMobilerMonteurTermin == other.IsMobilerMonteurTermin &&
               ChangeType == other.ChangeType &&
               Adresskuerzel == other.Adresskuerzel &&
               Vorgangsnummer == other.Vorgangsnummer &&
               (IsIntern == other.IsIntern) &&
               WartungsAuftragsnummer == other.WartungsAuftragsnummer &&
               AnsprechpartnerId == other.AnsprechpartnerId &&
               Equals(Ansprechpartner, other.Ansprechpartner) &&
               ReminderDateTime == other.ReminderDateTime;
    }

    /// <summary>
    /// ChangeType is added as its integer value. Every hashed property is settable, so the hash
    /// changes whenever one of them is changed.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(_editDate);
        hashCode.Add(TerminId);
        hashCode.Add(Beginn);
        hashCode.Add(Ende);
        hashCode.Add(Betreff);
        hashCode.Add(Zusatzinfo);
        hashCode.Add(CreateDate);
        hashCode.Add(CreateUser);
        hashCode.Add(EditUser);
        hashCode.Add(IsPrivate);
        hashCode.Add(Adresse);
        hashCode.Add(IsReminderSet);
        hashCode.Add(IsMobilerMonteurTermin);
        hashCode.Add((int)ChangeType);
        hashCode.Add(Adresskuerzel);
        hashCode.Add(Vorgangsnummer);
        hashCode.Add(IsIntern);
        hashCode.Add(WartungsAuftragsnummer);
        hashCode.Add(AnsprechpartnerId);
        hashCode.Add(Ansprechpartner);
        hashCode.Add(ReminderDateTime);
        return hashCode.ToHashCode();
    }
}
