using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using PellaRel.AddIn.Outlook.Abstract;
using PellaRel.Common;
using log4net;
using Ninject;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.CTI;

namespace PellaRel.AddIn.Outlook.CTI
{
  internal class CTIClient : ICTIClient
  {
    [Inject]
    public IDataServiceClient DataServiceClient { get; set; }

    /// <summary>
    /// Null means not yet loaded. The value is not keyed by databaseGuid, so every database reuses
    /// it until it expires.
    /// </summary>
    private CTIStudioOptions? ctiStudioOptions = null;
    private DateTime ctiStudioOptionsLoadedTime;

    public void MakeCall(string databaseGuid, string phoneNumber)
    {
      var ctiStudioOption = GetStudioOption(databaseGuid);

      // Strips spaces, parentheses and hyphens, so " +1 (555) 123-4567 " becomes "+15551234567".
      // With a CtiAccCode of "00", the next step gives "0015551234567".
      phoneNumber = Regex.Replace(phoneNumber.Trim(), @"[\s()-]", "");
      if (!ctiStudioOption.SimpleSipIntegrationOnly)
      {
        phoneNumber = phoneNumber.Replace("+", ctiStudioOption.CtiAccCode);
      }

      if (ctiStudioOption.SimpleSipIntegrationOnly)
      {
        // Keeps only letters, digits, underscore and + * # @ . in the value put into the URI.
        phoneNumber = Regex.Replace(phoneNumber, @"[^\w+*#@.]", "");
        Process.Start(@"explorer.exe", string.Format(@"sip://{0}", phoneNumber));
      }
      else
      {
        var user = DataServiceClient.GetDataByUri<dynamic>(databaseGuid, null, DataServiceClient.UserUri, "$select=$uri,Employee/$uri,Employee/CtiDevice/ShortName&$expand=Employee,Employee/CtiDevice");

        string extension = string.Empty;

        // A missing Employee, CtiDevice or ShortName makes the dynamic lookup throw
        // RuntimeBinderException, which is turned into a message for the user.
        try
        {
          extension = user.Employee.CtiDevice.ShortName;
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
          throw new Exception("Please define correct SIP Extension for logged employee.");
        }

        // A null port is passed as 0.
        CTIContractClient.MakeOutboundCall(extension, phoneNumber, ctiStudioOption.CtiServiceHost, ctiStudioOption.CtiServicePort.GetValueOrDefault());
      }
    }

    public bool CanMakeCall(string databaseGuid)
    {
      return GetStudioOption(databaseGuid).IsUsed;
    }

    private CTIStudioOptions GetStudioOption(string databaseGuid)
    {
      // Reloads when nothing is cached or the last load is over a minute old. First throws if no
      // record comes back.
      if (ctiStudioOptions == null || (DateTime.Now - ctiStudioOptionsLoadedTime).TotalMinutes > 1)
      {
        ctiStudioOptions = DataServiceClient.GetData<CTIStudioOptions>(databaseGuid, null, "StudioOptionCTI").First();
        ctiStudioOptionsLoadedTime = DateTime.Now;
      }

      return ctiStudioOptions.Value;
    }
  }

  internal struct CTIStudioOptions
  {
    public bool IsUsed;

    public bool SimpleSipIntegrationOnly;

    public string CtiAccCode;

    public string CtiServiceHost;

    public int? CtiServicePort;

    public CTIStudioOptions(bool isUsed)
    {
      IsUsed = isUsed;
      SimpleSipIntegrationOnly = false;
      CtiAccCode = null;
      CtiServiceHost = null;
      CtiServicePort = null;
    }
  }
}
