/*
 * Builds an HttpRequestMessage for the data service from a method, URL, optional query string,
 * optional body and headers. A caller fills the properties and may add entries to Headers, then
 * calls CreateWebRequest with a token and database GUIDs. CreateWebRequest either attaches the
 * body as ready-made HttpContent (file upload) or serializes it to JSON. It then adds the
 * authorization, software, permission and database headers, and the caller's own headers last.
 * ToString gives a short "METHOD: url?query" text for the same request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions;

namespace PellaRel.Addin.Outlook.Storage.Crm
{
    using System.Net.Http;
    using System.Text;

    using Common.Entities;

    using Newtonsoft.Json;

    internal class DataServiceRequest
    {
        /// <summary>
        /// Passed to the HttpMethod constructor, so it must be a method token such as "GET" or
        /// "POST".
        /// </summary>
        public string HttpMethod { get; set; }
        
        public string Url { get; set; }

        public string Query { get; set; }
        
        /// <summary>
        /// When postFile is true this must already be an HttpContent; otherwise any object that
        /// Json.NET can serialize.
        /// </summary>
        public object PostedContent { get; set; }
        
        public bool IsAuthorizationRequest { get; set; }
        
        /// <summary>
        /// Extra request headers supplied by the caller, copied onto the message after all built-in
        /// headers.
        /// </summary>
        public IDictionary<string, string> Headers { get; set; } 

        public DataServiceRequest()
        {
            // Initialized here so callers can add headers right after construction without a null
            // check.
            this.Headers = new Dictionary<string, string>();
        }

        public const string SOFTWARE_NAME_HEADER               = "SoftwareName";
        public const string SOFTWARE_VERSION_NUMBER_HEADER     = "VersionNumber";
        public const string AuthorizationHeader                = "Authorization";
        public const string CONTEXT_GUID_HEADER                = "DatabaseGuid";
        public const string CONTEXT_ADDITIONAL_GUIDS_HEADER    = "AdditionalDatabaseGuids";

        internal HttpRequestMessage CreateWebRequest(string token, string authDatabaseGuid, IEnumerable<string> databasesGuids, bool postFile)
        {
            // The query is appended only when non-empty, e.g. Url "Person" and Query "$top=10"
            // give "Person?$top=10".
            var request = new HttpRequestMessage(new HttpMethod(this.HttpMethod), !string.IsNullOrEmpty(this.Query) ? string.Format("{0}?{1}", this.Url, this.Query) : this.Url);

            if (this.PostedContent != null)
            {
                if (postFile)
                {
                    // A direct cast, so a PostedContent that is not an HttpContent throws
                    // InvalidCastException here.
                    request.Content = (HttpContent)this.PostedContent;
                }
                else
                {
                    // Ignoring reference loops lets object graphs that point back to themselves
                    // serialize instead of throwing; the looping reference is left out of the
                    // JSON.
                    var settings = new JsonSerializerSettings()
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    };

                    // Stays 0 if serialization itself runs out of memory; it is non-zero only if
                    // the failure comes later, while the StringContent is built.
                    int serializedContentLength = 0; // for diagnostic purpose
                    try
                    {
                        var postData = JsonConvert.SerializeObject(this.PostedContent, settings);
                        serializedContentLength = postData.Length; // for diagnostic purpose

                        var content = new StringContent(postData, Encoding.UTF8, "application/json");
                        request.Content = content;
                    }
                    catch (OutOfMemoryException oomEx) // for diagnostic purpose
                    {
                        // Forces a full collection before the wrapping exception and its message
                        // are allocated.
                        GC.GetTotalMemory(true);

                        throw new Exception("OutOfMemoryException. DataServiceRequest. serializedContentLength = " + serializedContentLength, oomEx);
                    }
                }
            }

            if (!string.IsNullOrEmpty(token))
            {
                // The value takes the form "token <token>", e.g. "token abc123".
                request.Headers.Add(AuthorizationHeader, "token " + token);
            }
            
            if (!string.IsNullOrEmpty(SoftwareInfo.Name))
            {
                request.Headers.Add(SOFTWARE_NAME_HEADER, SoftwareInfo.Name);
            }
            
            if (!string.IsNullOrEmpty(SoftwareInfo.Version))
            {
                request.Headers.Add(SOFTWARE_VERSION_NUMBER_HEADER, SoftwareInfo.Version);
            }
            
            // This header is added on every request, whatever the token or database arguments.
            request.Headers.Add("RequestingSecurityPermissions", CrmPermissions.RequestingSecurityPermissionsHeaderValue);
            
            if (!string.IsNullOrEmpty(authDatabaseGuid))
            {
                request.Headers.Add(CONTEXT_GUID_HEADER, authDatabaseGuid);
            }
            
            if (databasesGuids != null)
            {
                // Null and empty GUIDs are dropped, and the header is left out if none remain. For
                // example, ["a", "", "b"] is sent as "a,b".
                if (databasesGuids.Where(d => !string.IsNullOrEmpty(d)).Count() > 0)
                {
                    request.Headers.Add(CONTEXT_ADDITIONAL_GUIDS_HEADER, string.Join(",", databasesGuids.Where(d => !string.IsNullOrEmpty(d))));
                }
            }

            foreach (KeyValuePair<string, string> pair in this.Headers)
            {
                // HttpRequestHeaders.Add rejects content-level header names such as Content-Type,
                // so only request headers belong in Headers.
                request.Headers.Add(pair.Key, pair.Value);
            }

            return request;
        }

        public override string ToString()
        {
            // For example, it gives "GET: Person?$top=10", or "GET: Person" when Query is empty.
            return string.Format("{0}: {1}{2}", HttpMethod, Url, !string.IsNullOrEmpty(Query) ? "?" + Query : "");
        }
    }
}
