/*
 * Client of the CRM data service. Each public call becomes a DataServiceRequest sent through one
 * HttpClient to ServerUrl, and the answer's text is returned or deserialized with Json.NET.
 * SendRequest is the path every call shares: it authorizes a database that has no token, sends the
 * request, and on a 401 drops the token, logs in again and sends once more. Login takes the user
 * details, permissions, security levels, service instructions and the settings' database list from
 * the auth answer. Metadata source lists are checked against the service once per database per run
 * and are kept in a file cache that Dispose saves.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ninject;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Common.Entities;
using PellaRel.Addin.Outlook.Storage.Crm.Abstract;
using PellaRel.Addin.Outlook.Storage.Crm.Cache;
using PellaRel.Addin.Outlook.Storage.Crm.Models.Permissions;
using PellaRel.Addin.Outlook.Storage.Crm.Models.SecurityLevel;
using PellaRel.DataService.Meta.Model.Elements;

namespace PellaRel.Addin.Outlook.Storage.Crm
{
    /// <summary>
    /// Sends DataServiceRequests with HttpClient to the data service named by the settings
    /// (CrmServerUrl, whose "api/" is ServerUrl) and reads the answers. A token is kept per
    /// database; a call answered "not authorized" is sent once more after a fresh Authorize. A
    /// failed call throws with the server's answer as the message, which is also the LastError.
    /// </summary>
    internal class DataServiceClient : IDataServiceClient
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One HttpClient serves every call and is disposed only together with this client.
        /// </summary>
        private readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Tokens are kept by database guid. A database with no token, or an empty one, is
        /// authorized before its next call.
        /// </summary>
        private readonly TokenRepository tokens = new TokenRepository();
        private readonly MetadataSourceCache metadataSourceCache;
        /// <summary>
        /// Holds the databases whose metadata list has been compared with the service in this run.
        /// A null guid is stored as the empty string.
        /// </summary>
        private readonly HashSet<string> checkedMetadata = new HashSet<string>();

        // The last ones handed to Authorize, filled again when a call has to authorize anew.
        private ActivitySecurityLevels securityLevels = new ActivitySecurityLevels();
        private ServiceInstructions serviceInstructions = new ServiceInstructions();

        [Inject]
        public DataServiceClient(ISettingsProvider settingsProvider)
        {
            SettingsProvider = settingsProvider;
            Permissions = new CrmPermissions();

            // The metadata cache file sits beside the local cache database.
            var cacheDb = ConfigurationManager.AppSettings["cacheDb"];
            // Without a cacheDb setting the metadata file goes to the temp folder. With one, it
            // goes to the folder of the path after its environment variables are expanded.
            metadataSourceCache = new MetadataSourceCache(cacheDb == null ? Path.GetTempPath() : Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(cacheDb)));
            metadataSourceCache.CrmClient = this;
            metadataSourceCache.Load();
        }

        public string ServerUrl
        {
            get
            {
                var url = SettingsProvider.GetSettings().CrmServerUrl ?? string.Empty;
                // The slash is added only when it is missing, so "host/app" and "host/app/" both
                // give "host/app/api/". With no URL set, the result is "/api/".
                return (url.EndsWith("/") ? url : url + "/") + "api/";
            }
        }

        public object UserId { get; private set; }

        public string UserName { get; private set; }

        public string UserUri { get; private set; }

        public CrmPermissions Permissions { get; private set; }

        public ISettingsProvider SettingsProvider { get; private set; }

        public string LastError { get; set; }

        public bool UseUTC { get; private set; }

        public bool IsAuthorized(string databaseGuid)
        {
            // A database counts as authorized only while it holds a non-empty token. ResetToken
            // takes it out of that state.
            return !string.IsNullOrEmpty(tokens.GetFromRepository(databaseGuid));
        }

        /// <summary>
        /// Logs in with the settings' user, keeps the token for the given and the answered database
        /// and returns the answered one (the default database when none is given).
        /// </summary>
        public string Authorize(string databaseGuid, ActivitySecurityLevels securityLevels, ServiceInstructions serviceInstructions)
        {
            var settings = SettingsProvider.GetSettings();
            // Login throws when the login is refused, so a failed login changes none of the state
            // below.
            var reply = Login(databaseGuid, settings.CrmUser, settings.CrmPassword);
            var answeredDatabaseGuid = (string)reply["DatabaseGuid"];

            // These are kept so that SendRequest can later authorize again with the same objects.
            this.securityLevels = securityLevels;
            this.serviceInstructions = serviceInstructions;
            // The token is stored under both the given and the answered guid, so calls made with
            // either guid find it.
            tokens.Set(databaseGuid, (string)reply["Token"]);
            tokens.Set(answeredDatabaseGuid, (string)reply["Token"]);
            UserId = ((JValue)reply["UserId"]).Value;
            UserName = (string)reply["UserName"];
            UserUri = (string)reply["UserUri"];
            // A missing UseUTC value is read as false.
            UseUTC = (bool?)reply["UseUTC"] ?? false;
            // Permissions are parsed from compact JSON text, or from null when the answer has
            // none.
            Permissions.ParseFromJson(reply["Permissions"] == null ? null : reply["Permissions"].ToString(Formatting.None));

            // Distinct fills the levels only once when both guids are equal. When no guid was
            // given, both null and the answered guid are filled.
            foreach (var database in new[] { databaseGuid, answeredDatabaseGuid }.Distinct())
            {
                // Levels sent in the answer are parsed. Otherwise the levels object loads them for
                // that database through this client.
                if (reply["SecurityLevels"] is JObject)
                {
                    securityLevels.ParseFromJson(this, database, reply["SecurityLevels"].ToObject<Dictionary<string, object>>());
                }
                else
                {
                    securityLevels.Load(this, database);
                }
            }

            // The existing instructions object is filled in place and then raises its change, so
            // every holder of it sees the new values.
            if (reply["ServiceInstructions"] is JObject)
            {
                JsonConvert.PopulateObject(reply["ServiceInstructions"].ToString(), serviceInstructions);
                serviceInstructions.RaiseChanged();
            }

            return answeredDatabaseGuid;
        }

        /// <summary>
        /// Logs in with the given user and password (as the settings store it) without keeping the
        /// token; throws with the server's answer when the login is refused.
        /// </summary>
        public void TestAuthorize(string databaseGuid, string user, string password)
        {
            // The reply is dropped, but Login still replaces the settings' database list.
            Login(databaseGuid, user, password);
        }

        public void ResetToken(string databaseGuid)
        {
            tokens.Remove(databaseGuid);
        }

        public List<T> GetData<T>(string authDatabaseGuid, IEnumerable<string> databasesGuids, string sourceName, string query)
        {
            return JsonConvert.DeserializeObject<List<T>>(GetData(authDatabaseGuid, databasesGuids, sourceName, query));
        }

        public string GetData(string authDatabaseGuid, IEnumerable<string> databasesGuids, string sourceName, string query)
        {
            return SendRequest(authDatabaseGuid, databasesGuids, "GET", ServerUrl + sourceName, query, null, false);
        }

        public T GetDataByUri<T>(string authDatabaseGuid, IEnumerable<string> databasesGuids, string uri, string query)
        {
            return JsonConvert.DeserializeObject<T>(GetDataByUri(authDatabaseGuid, databasesGuids, uri, query));
        }

        public string GetDataByUri(string authDatabaseGuid, IEnumerable<string> databasesGuids, string uri, string query)
        {
            return SendRequest(authDatabaseGuid, databasesGuids, "GET", uri, query, null, false);
        }

        public T ExecuteAction<T>(string authDatabaseGuid, IEnumerable<string> databasesGuids, string entityUri,
            string actionName, IDictionary<string, string> parameters = null)
        {
            // An action is a GET on the entity uri plus the action name. For example,
            // ".../Opportunity(42)" and "Close" give ".../Opportunity(42)/Close".
            return JsonConvert.DeserializeObject<T>(SendRequest(authDatabaseGuid, databasesGuids, "GET", entityUri + "/" + actionName, ToQuery(parameters), null, false));
        }

        public T ExecuteActionForSource<T>(string authDatabaseGuid, IEnumerable<string> databasesGuids, string sourceName, string actionName,
            IDictionary<string, string> parameters = null)
        {
            return ExecuteAction<T>(authDatabaseGuid, databasesGuids, ServerUrl + sourceName, actionName, parameters);
        }

        public IList<T> GetEntities<T>(string authDatabaseGuid, IEnumerable<string> databasesGuids, string sourceName, string uri,
            string query, IDictionary<string, string> parameters)
        {
            // The uri is resolved against the source address with a trailing slash. A relative
            // "5/Contacts" gives ServerUrl + "Person/5/Contacts", and an absolute uri is used as
            // it is. A given query is used in place of the parameters.
            var address = new Uri(new Uri(ServerUrl + sourceName + "/"), uri).AbsoluteUri;

            return JsonConvert.DeserializeObject<List<T>>(SendRequest(authDatabaseGuid, databasesGuids, "GET", address, query ?? ToQuery(parameters), null, false));
        }

        public Uri CreateObjectLink(string sourceName, string objectId)
        {
            return new Uri(CrmEntity.GetCrmIdFromObjectId(ServerUrl, sourceName, objectId));
        }

        public string PostData(string databaseGuid, string sourceName, IDictionary<string, object> content)
        {
            // POST and PATCH answers are read for the record's uri, while a DELETE answer is
            // dropped.
            return ReadUri(SendRequest(databaseGuid, null, "POST", ServerUrl + sourceName, null, content, false));
        }

        public string PatchData(string databaseGuid, string uri, IDictionary<string, object> content)
        {
            return ReadUri(SendRequest(databaseGuid, null, "PATCH", uri, null, content, false));
        }

        public void Delete(string databaseGuid, string uri)
        {
            SendRequest(databaseGuid, null, "DELETE", uri, null, null, false);
        }

        /// <summary>
        /// Uploads the file as a Document and returns the new document's uri.
        /// </summary>
        public string PostFile(string databaseGuid, string name, string path, bool isAttachment)
        {
            var bytes = File.ReadAllBytes(path);
            // The file is read once, but a new multipart content is built for each send. A message
            // disposes its content, so a retry cannot reuse the first one.
            Func<HttpContent> content = () => new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } };

            return ReadUri(SendRequest(databaseGuid, null, "POST", ServerUrl + "Document", "isAttachment=" + (isAttachment ? "true" : "false"), content, true));
        }

        public IEnumerable<MappedMetadataSource> GetMetadatas(string databaseGuid)
        {
            // A null guid is looked up as the empty string, the same key that GetMetadataSources
            // uses.
            return GetMetadataSources(databaseGuid).Select(uri => metadataSourceCache.GetMetadataByUri(databaseGuid ?? string.Empty, uri)).ToList();
        }

        public MappedMetadataSource GetMetadata(string databaseGuid, string sourceName)
        {
            // A source is matched by the end of its uri, ignoring case, so "person" finds
            // ".../Person".
            var uri = GetMetadataSources(databaseGuid).FirstOrDefault(s => s.EndsWith("/" + sourceName, StringComparison.OrdinalIgnoreCase));

            // A source that is not listed is asked for by its $metadata address. For example,
            // "Person" gives ServerUrl + "$metadata/Person".
            return metadataSourceCache.GetMetadataByUri(databaseGuid ?? string.Empty, uri ?? ServerUrl + "$metadata/" + sourceName);
        }

        public void Dispose()
        {
            // The metadata cache is written before the HttpClient is disposed.
            metadataSourceCache.Save();
            httpClient.Dispose();
        }

        /// <summary>
        /// Sends one call and returns the answer's text. Without a token the database is
        /// authorized first; a "not authorized" answer resets the token and the call is sent once
        /// more after a fresh Authorize. Posted content given as a Func is built for each send.
        /// </summary>
        internal string SendRequest(string authDatabaseGuid, IEnumerable<string> databasesGuids, string httpMethod, string url, string query, object postedContent, bool postFile)
        {
            var request = new DataServiceRequest { HttpMethod = httpMethod, Url = url, Query = query };

            // A database without a token is first authorized with the last stored levels and
            // instructions.
            if (!IsAuthorized(authDatabaseGuid))
            {
                Authorize(authDatabaseGuid, securityLevels, serviceInstructions);
            }

            var response = Send(request, postedContent, authDatabaseGuid, databasesGuids, postFile);
            if (response.IsNotAuthorized)
            {
                log.DebugFormat("Not authorized, authorizing again: {0}", request);
                // The token is dropped first, so if Authorize throws, the database stays
                // unauthorized.
                ResetToken(authDatabaseGuid);
                Authorize(authDatabaseGuid, securityLevels, serviceInstructions);

                response = Send(request, postedContent, authDatabaseGuid, databasesGuids, postFile);
                // A second 401 throws with the answer's text, so a call is never tried a third
                // time.
                if (response.IsNotAuthorized)
                {
                    throw Failure(request, response.Response);
                }
            }

            return response.Response;
        }

        private JObject Login(string databaseGuid, string user, string password)
        {
            var request = new DataServiceRequest
            {
                HttpMethod = "POST",
                Url = ServerUrl + "auth",
                IsAuthorizationRequest = true
            };
            // The stored password is decrypted only for this request body.
            var credentials = new Dictionary<string, string> { { "UserName", user }, { "Password", PellaRel.Common.Utils.DecryptString(password) } };

            // Send does not turn a 401 on an auth request into a retry result. A refused login
            // therefore throws from the non-success branch.
            var reply = JObject.Parse(Send(request, credentials, databaseGuid, null, false).Response);

            // The databases open to the user fill the settings' database selector.
            var databases = reply["Databases"] as JObject;
            if (databases != null)
            {
                var multiDbSelector = SettingsProvider.GetSettings().MultiDbSelector;
                // The list is replaced rather than merged, and observers are told once, after all
                // the adds. A name that is not a guid makes the Guid constructor throw before they
                // are told.
                multiDbSelector.Databases.Clear();
                foreach (var database in databases.Properties())
                {
                    multiDbSelector.Databases.Add(new Guid(database.Name), (string)database.Value);
                }
                multiDbSelector.NotifyAboutChangesInDatabasesCollection();
            }

            return reply;
        }

        private DataServiceResponse Send(DataServiceRequest request, object postedContent, string authDatabaseGuid, IEnumerable<string> databasesGuids, bool postFile)
        {
            var content = postedContent as Func<HttpContent>;
            // A Func is called on each send, so every attempt gets fresh content. Any other
            // content is passed on as it is.
            request.PostedContent = content != null ? content() : postedContent;

            log.DebugFormat("Data service request: {0}", request);
            try
            {
                // Auth requests are sent without a token.
                var token = request.IsAuthorizationRequest ? null : tokens.GetFromRepository(authDatabaseGuid);
                using (var message = request.CreateWebRequest(token, authDatabaseGuid, databasesGuids, postFile))
                using (var answer = httpClient.SendAsync(message).GetAwaiter().GetResult())
                {
                    var text = answer.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // Only a 401 on a non-auth request comes back as a result, for SendRequest to
                    // retry. Every other failed status throws here.
                    if (answer.StatusCode == HttpStatusCode.Unauthorized && !request.IsAuthorizationRequest)
                    {
                        return new DataServiceResponse { IsNotAuthorized = true, Response = text };
                    }

                    if (!answer.IsSuccessStatusCode)
                    {
                        // An empty error body falls back to the status reason phrase.
                        throw Failure(request, string.IsNullOrEmpty(text) ? answer.ReasonPhrase : text);
                    }

                    return new DataServiceResponse { Response = text };
                }
            }
            catch (HttpRequestException ex)
            {
                throw Failure(request, ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
        }

        private Exception Failure(DataServiceRequest request, string message)
        {
            log.ErrorFormat("Data service request failed: {0}: {1}", request, message);
            // LastError keeps the latest failure message until the next failure or until a caller
            // sets it.
            LastError = message;

            return new Exception(message);
        }

        /// <summary>
        /// Action parameters go into the query as given; callers have escaped the values.
        /// </summary>
        private static string ToQuery(IDictionary<string, string> parameters)
        {
            // For example, {a: "1", b: "x"} gives "a=1&b=x". A null dictionary gives a null query.
            return parameters == null ? null : string.Join("&", parameters.Select(p => p.Key + "=" + p.Value));
        }

        /// <summary>
        /// The uri of a created or changed record: the answered record's $uri, or the answer itself
        /// when it is a plain string.
        /// </summary>
        private static string ReadUri(string response)
        {
            var answer = JToken.Parse(response);

            // An object answer without "$uri" gives null.
            return answer.Type == JTokenType.Object ? (string)answer["$uri"] : (string)answer;
        }

        /// <summary>
        /// The metadata sources of a database. Their list is asked once per run; when the service
        /// reports another change date than the cached one, the cache of that database starts anew.
        /// </summary>
        private List<string> GetMetadataSources(string databaseGuid)
        {
            var key = databaseGuid ?? string.Empty;

            // The lock stops two threads from fetching the same list at once. checkedMetadata is
            // read and written only inside it.
            lock (checkedMetadata)
            {
                if (!checkedMetadata.Contains(key))
                {
                    var list = JObject.Parse(SendRequest(databaseGuid, null, "GET", ServerUrl + "$metadata", null, null, false));
                    var lastChangedOn = (DateTime)list["LastChangedOn"];
                    // Any difference from the cached change date makes that database's cache start
                    // anew, and the file is saved right away.
                    if (metadataSourceCache.GetLastChangedOn(key) != lastChangedOn)
                    {
                        metadataSourceCache.Init(key, list["Sources"].ToObject<List<string>>(), lastChangedOn);
                        metadataSourceCache.Save();
                    }

                    // The key is marked only after the fetch succeeds, so a failed request is
                    // tried again on the next call.
                    checkedMetadata.Add(key);
                }
            }

            return metadataSourceCache.GetMetadataSourceList(key);
        }

        //-----------------------------------------------------------------------------------------

        private class TokenRepository : DatabaseContextRepository<string>
        {
            public void Set(string databaseGuid, string token)
            {
                // Adds the token, or replaces the one already stored for that database.
                AddOrUpdateToRepository(databaseGuid, token);
            }

            public void Remove(string databaseGuid)
            {
                RemoveFromRepository(databaseGuid);
            }
        }
    }
}
