/*
 * Kinds of change, Created, Updated and Deleted, with implicit values 0 to 2.
 */
using System;

namespace norlaLio.Services.Enum
{
    public enum ChangeType
    {
        Created,
        Updated,
        Deleted
    }
}
