/*
 * Bundles client display info, a monitor identifier and a selection rectangle into one read-only
 * object whose values are all fixed at construction.
 */
using System;
using System.Windows;

namespace UI.Logic
{
    public class InitialState
    {
        public ClientInfo ClientInfo { get; }
        public UInt32 MonitorId { get; }
        public Rect Selection { get; }
        #region ctor
        public InitialState(ClientInfo clientInfo, UInt32 monitorId, Rect selection)
        {
            this.ClientInfo = clientInfo;
            this.MonitorId = monitorId;
            this.Selection = selection;
        }
        #endregion
    }
}
