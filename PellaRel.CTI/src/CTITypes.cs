/*
 * Holds the shared call model: direction and lifecycle enums, an abstract call record with a
 * number and time span, exception types for CTI failures, and an empty base for connection
 * settings.
 */
using System;

namespace PellaRel.CTI
{
    public enum CTICallType
    { 
        Inbound = 0,  
        Outbound
    }

    public enum CTICallState
    { 
        Dialing = 0, 
        Started, 
        Ignore,
        Finished,
        Error
    }

    /// <summary>
    /// Abstract, so only derived call types can be created.
    /// </summary>
    public abstract class CTICall
    {
        public string PhoneNumber;
        public CTICallType Type;
        public CTICallState State;
        public DateTime DateFrom;
        public DateTime DateTill;
    }

    public class CTIExeption : Exception
    {
        public CTIExeption(string message) : base(message) { }
    }

    public class CTIExeptionCannelRejected : CTIExeption
    {
        public CTIExeptionCannelRejected(string message) : base(message) { }
    }

    public abstract class CTIConnectionInfo
    { }
}
