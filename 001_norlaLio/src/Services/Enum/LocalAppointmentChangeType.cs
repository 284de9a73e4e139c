/*
 * Local appointment change kinds, adding Exisiting and NormalerTermin after Created, Updated and
 * Deleted.
 */
using System;

namespace norlaLio.Services.Enum;

public enum LocalAppointmentChangeType
{
	Created,
	Updated,
	Deleted,
	Exisiting,
	NormalerTermin
}
