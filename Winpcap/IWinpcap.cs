using System;
using System.Collections.Generic;

namespace Winpcap
{
    public interface IWinpcap : IDisposable
    {
        #region Events

        /// <summary>
        /// Raised with start true before and false after device operations, and null for listen
        /// errors.
        /// </summary>
        event NotificationDelegate NotificationMessage;
        event ReceivePacketDelegate ReceivePacket;

        #endregion

        #region Methods

        /// <summary>
        /// Gets the collection of network devices.
        /// </summary>
        IList<IDevice> Devices { get; }

        /// <summary>
        /// Reloads all network devices.
        /// </summary>
        Boolean ReloadDevices();

        #endregion
    }
}
