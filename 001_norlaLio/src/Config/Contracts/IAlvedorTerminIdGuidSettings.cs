/*
 * Settings contract with a settable Guid string and a Name.
 */
using System;

namespace norlaLio.Config.Contracts
{
    public interface IAlvedorTerminIdGuidSettings
    {
        string Guid { get; set; }
        string Name { get; set; }
    }
}
