/*
 * Read-only metadata for a captured packet: lengths and local timestamp.
 */
using System;

namespace Winpcap
{
    public interface IPacketHeader
    {
        #region Public properties

        Int32 CapLength { get; }
        Int32 Length { get; }
        DateTime TimeStamp { get; }

        #endregion
    }
}
