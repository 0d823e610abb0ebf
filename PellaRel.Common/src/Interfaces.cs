/*
 * Declares a session-bound WCF callback contract that receives trace messages, plus serializable
 * data-contract records for invoice and supplier bill amounts.
 */
using System;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace PellaRel.Common
{
    #region WCF service interfaces

    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IWCFServiceClientCallback
    {
        /// <summary>
        /// One-way, so the service sends trace text without waiting for the client to reply.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Trace(string message);
    }
    [DataContract]
    public struct InvoiceInfo
    {
        [DataMember]
        public Int32 ID;
        [DataMember]
        public Double Amount;
        [DataMember]
        public Double Rounding;
        [DataMember]
        public Double SurchargeExTax;
        [DataMember]
        public Double SurchargeIncTax;
    };

    [DataContract]
    public struct SupplierBillInfo
    {
        [DataMember]
        public Int32 ID;
        [DataMember]
        public Double Amount;
    }
    #endregion
}
