/*
 * Defines handler signatures and argument types for the provider's call events: start and hang-up
 * events carry a call object, while state-change events carry raw strings.
 */
using System;

namespace PellaRel.CTI
{    
    public delegate void CTIStartInboundCallEventHandler(object sender, CTICallEventArgs e);
    public delegate void CTINewCallStateEventHandler(object sender, CTINewCallStateEventArgs e);    
    public delegate void CTIHangUpCallEventHandler(object sender, CTICallEventArgs e);        
    public delegate void CTIDisconnectEventHandler(object sender, EventArgs e);
    
    public class CTICallEventArgs : EventArgs
    {        
        public CTICall Call;
    }

    public class CTINewCallStateEventArgs : EventArgs
    {
        public string Channel;
        public string CallerID;
        /// <summary>
        /// Kept as a string rather than the call state enum.
        /// </summary>
        public string State;        
    }
}
