/*
 * Holds the raw response text of one data-service call together with an IsNotAuthorized flag; both
 * are plain settable properties with no logic, so whoever builds the object decides their values.
 */
using log4net;
using Newtonsoft.Json;
using System.Net.Http;
using System.Web;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Models;
using PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions;
using PellaRel.Addin.Outlook.Storage.Crm.Models.SecurityLevel;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Common;
using Ninject;

namespace PellaRel.Addin.Outlook.Storage.Crm {
    internal class DataServiceResponse {

        #region Properties

        public bool IsNotAuthorized { get; set; }

        public string Response { get; set; }

        #endregion 

    }
}
