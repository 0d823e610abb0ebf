// Stand-in for the CRM's data service (stubs/DataService), which cannot be had here. An HTTP server on
// 127.0.0.1 that answers the add-in's DataServiceClient from the records of a data file, computing each
// answer from the request: login and tokens per database, source queries ($filter, $select, $top,
// $orderby, $expand, $map, $describe), record GET/POST/PATCH/DELETE, the actions the add-in calls, metadata of the
// sources and file upload. Changes are kept in memory, the data file is only read.
// Start: mono DataService.exe [port, default 5080] [data file, default data.json beside it] [token lifetime in seconds]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataService
{
    internal class Source
    {
        public string Name, Title;
        public bool UseInGUI;
        public List<string> Descriptor = new List<string>(), Browser = new List<string>();
        public Dictionary<string, string> References = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Collections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<JObject> Records = new List<JObject>();
    }

    internal class HttpError : Exception
    {
        public readonly int Status;

        public HttpError(int status, string message) : base(message)
        {
            Status = status;
        }
    }

    internal static class Program
    {
        private const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
        private const string NotFound = "The resource you are looking for has been removed, had its name changed, or is temporarily unavailable.";
        private static readonly Dictionary<string, Source> sources = new Dictionary<string, Source>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Tuple<JObject, string, DateTime>> tokens = new Dictionary<string, Tuple<JObject, string, DateTime>>();
        private static readonly DateTime startedOn = DateTime.UtcNow;
        private static JObject data;
        private static TimeSpan tokenLifetime;
        // The address of the request being answered, e.g. "http://127.0.0.1:5080/": "~/" in stored links.
        private static string baseUrl;

        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            tokenLifetime = TimeSpan.FromSeconds(args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 3600);

            data = (JObject)ParseJson(File.ReadAllText(file));
            foreach (var property in ((JObject)data["Sources"]).Properties())
            {
                var source = property.Value.ToObject<Source>();
                source.Name = property.Name;
                sources[property.Name] = source;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("Data service stand-in listening on http://127.0.0.1:{0}/", port);
            while (true)
            {
                Answer(listener.GetContext());
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var status = 200;
            JToken reply;
            try
            {
                baseUrl = request.Url.GetLeftPart(UriPartial.Authority) + "/";
                reply = Route(request, ref status);
            }
            catch (Exception e)
            {
                status = e is HttpError ? ((HttpError)e).Status : 500;
                reply = new JObject { ["Message"] = "An error has occurred.", ["ExceptionMessage"] = e.Message, ["ExceptionType"] = e.GetType().Name };
            }

            Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.RawUrl, status);
            var bytes = Encoding.UTF8.GetBytes(reply == null ? "" : reply.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static JToken Route(HttpListenerRequest request, ref int status)
        {
            var raw = request.RawUrl;
            var questionMark = raw.IndexOf('?');
            var path = Uri.UnescapeDataString(questionMark < 0 ? raw : raw.Substring(0, questionMark)).Trim('/');
            var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (questionMark < 0 ? "" : raw.Substring(questionMark + 1)).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                query[WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals))] = equals < 0 ? "" : WebUtility.UrlDecode(pair.Substring(equals + 1));
            }

            var body = new MemoryStream();
            request.InputStream.CopyTo(body);

            if (!path.StartsWith("api/", IgnoreCase))
            {
                throw new HttpError(404, NotFound);
            }

            path = path.Substring(4);
            if (request.HttpMethod == "POST" && path.Equals("auth", IgnoreCase))
            {
                return Login(request, (JObject)ParseJson(Encoding.UTF8.GetString(body.ToArray())));
            }

            Authorize(request);
            if (path.Equals("$metadata", IgnoreCase))
            {
                return new JObject { ["LastChangedOn"] = startedOn, ["Sources"] = new JArray(sources.Keys.Select(n => baseUrl + "api/$metadata/" + n)) };
            }

            if (path.StartsWith("$metadata/", IgnoreCase))
            {
                return Describe(Find(path.Substring(10)));
            }

            var match = Regex.Match(path, @"^([^/(]+)(?:\((\d+)\))?(?:/(\w+))?$");
            if (!match.Success)
            {
                throw new HttpError(404, NotFound);
            }

            var source = Find(match.Groups[1].Value);
            var record = match.Groups[2].Success ? Resolve(string.Format("~/api/{0}({1})", source.Name, match.Groups[2].Value)) : null;
            if (match.Groups[2].Success && record == null)
            {
                throw new HttpError(404, NotFound);
            }

            if (match.Groups[3].Success)
            {
                return Action(match.Groups[3].Value, query, request);
            }

            switch (request.HttpMethod)
            {
                case "GET":
                    return record != null ? Shape(record.Item1, record.Item2, query) : Query(source, query);
                case "POST":
                    status = 201;
                    var values = (request.ContentType ?? "").StartsWith("multipart/", IgnoreCase)
                        ? Upload(body.ToArray(), request.ContentType, query)
                        : (JObject)ParseJson(Encoding.UTF8.GetString(body.ToArray()));
                    return Project(source, Write(source, null, values), null, new List<string>());
                case "PATCH":
                    return Project(source, Write(source, Required(record).Item2, (JObject)ParseJson(Encoding.UTF8.GetString(body.ToArray()))), null, new List<string>());
                case "DELETE":
                    source.Records.Remove(Required(record).Item2);
                    status = 204;
                    return null;
            }

            throw new HttpError(405, "The method is not supported here.");
        }

        //--- Login and tokens

        private static JToken Login(HttpListenerRequest request, JObject login)
        {
            var user = data["Users"].Children<JObject>().FirstOrDefault(u =>
                string.Equals((string)u["UserName"], (string)login["UserName"], IgnoreCase) && (string)u["Password"] == (string)login["Password"]);
            if (user == null)
            {
                throw new HttpError(401, "The username or password is incorrect.");
            }

            var databases = (JObject)data["Databases"];
            var database = request.Headers["DatabaseGuid"];
            if (string.IsNullOrEmpty(database))
            {
                database = databases.Properties().First().Name;
            }
            else if (databases.Property(database, IgnoreCase) == null)
            {
                throw new HttpError(401, string.Format("The database '{0}' is not available to this user.", database));
            }

            var token = Guid.NewGuid().ToString("N");
            tokens[token] = Tuple.Create(user, database, DateTime.UtcNow + tokenLifetime);
            var sysUser = (string)user["SysUser"];
            var requested = (request.Headers["RequestingSecurityPermissions"] ?? "").Split(',').Select(p => p.Trim()).ToList();
            return new JObject
            {
                ["Token"] = token,
                ["DatabaseGuid"] = database,
                ["UserId"] = Resolve(sysUser).Item2["id"],
                ["UserName"] = user["UserName"],
                ["UserUri"] = Absolute(sysUser),
                ["UseUTC"] = data["UseUTC"],
                ["Databases"] = databases,
                ["Permissions"] = new JObject(((JObject)data["Permissions"]).Properties().Where(p => requested.Contains(p.Name))),
                ["SecurityLevels"] = new JObject(sources["SecurityLevel"].Records.Select(r => new JProperty((string)r["id"], r["Name"]))),
                ["ServiceInstructions"] = data["ServiceInstructions"]
            };
        }

        private static void Authorize(HttpListenerRequest request)
        {
            var header = request.Headers["Authorization"] ?? "";
            Tuple<JObject, string, DateTime> token;
            if (!header.StartsWith("token ") || !tokens.TryGetValue(header.Substring(6), out token) || token.Item3 < DateTime.UtcNow)
            {
                throw new HttpError(401, "Authorization has been denied for this request.");
            }

            var database = request.Headers["DatabaseGuid"];
            if (!string.IsNullOrEmpty(database) && !database.Equals(token.Item2, IgnoreCase))
            {
                throw new HttpError(401, "Authorization has been denied for this database.");
            }
        }

        //--- Queries

        private static JArray Query(Source source, Dictionary<string, string> query)
        {
            IEnumerable<JObject> records = source.Records;
            string text;
            if (query.TryGetValue("$filter", out text))
            {
                records = records.Where(new Filter(text).Parse()).ToList();
            }

            foreach (var order in (List(query, "$orderby") ?? new List<string>()).AsEnumerable().Reverse())
            {
                var parts = order.Split(' ');
                var comparer = Comparer<object>.Create(CompareValues);
                records = parts.Last().Equals("desc", IgnoreCase)
                    ? records.OrderByDescending(r => Value(r, parts[0]), comparer).ToList()
                    : records.OrderBy(r => Value(r, parts[0]), comparer).ToList();
            }

            if (query.TryGetValue("$top", out text))
            {
                records = records.Take(int.Parse(text));
            }

            return new JArray(records.Select(r => Shape(source, r, query)).ToList());
        }

        private static JObject Shape(Source source, JObject record, Dictionary<string, string> query)
        {
            var result = Project(source, record, List(query, "$select"), List(query, "$expand") ?? new List<string>());
            foreach (var map in List(query, "$map") ?? new List<string>())
            {
                var parts = map.Split('>');
                Rename(result, parts[0].Trim().Split('/'), parts[1].Trim());
            }

            // A described link is given with the descriptor of the record it names: {"$uri", "Name"}.
            foreach (var name in List(query, "$describe") ?? new List<string>())
            {
                var property = result.Property(name, IgnoreCase);
                var target = property != null && property.Value.Type == JTokenType.String ? Resolve((string)property.Value) : null;
                if (target != null)
                {
                    property.Value = new JObject { ["$uri"] = property.Value, ["Name"] = string.Join(" ", target.Item1.Descriptor.Select(d => (string)target.Item2[d])) };
                }
            }

            return result;
        }

        /// <summary>
        /// The record with its $uri and the selected fields (all stored fields when select is null);
        /// an expanded reference or collection is given as the projected record(s), else as a link.
        /// </summary>
        internal static JObject Project(Source source, JObject record, List<string> select, List<string> expand)
        {
            var result = new JObject { ["$uri"] = Absolute(UriOf(source, record)) };
            var names = select == null
                ? record.Properties().Select(p => p.Name).Where(n => n != "id").Concat(expand.Select(e => e.Split('/')[0]).Where(source.Collections.ContainsKey))
                : select.Select(s => s.Split('/')[0]).Where(n => n != "$uri");
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase).ToList())
            {
                var prefix = name + "/";
                var subSelect = select == null || select.Contains(name, StringComparer.OrdinalIgnoreCase)
                    ? null : select.Where(s => s.StartsWith(prefix, IgnoreCase)).Select(s => s.Substring(prefix.Length)).ToList();
                var subExpand = expand.Where(e => e.StartsWith(prefix, IgnoreCase)).Select(e => e.Substring(prefix.Length)).ToList();
                var expanded = expand.Contains(name, StringComparer.OrdinalIgnoreCase);
                string collection;
                if (source.Collections.TryGetValue(name, out collection))
                {
                    var link = collection.Split('.');
                    var child = sources[link[0]];
                    var uri = UriOf(source, record);
                    result[name] = expanded
                        ? new JArray(child.Records.Where(c => string.Equals(Local((string)c[link[1]]), uri, IgnoreCase)).Select(c => Project(child, c, subSelect, subExpand)).ToList())
                        : null;
                    continue;
                }

                var value = record.GetValue(name, IgnoreCase);
                var target = expanded && value != null && value.Type == JTokenType.String ? Resolve((string)value) : null;
                result[name] = target != null ? Project(target.Item1, target.Item2, subSelect, subExpand)
                    : value != null && value.Type == JTokenType.String ? Absolute((string)value) : value;
            }

            return result;
        }

        private static void Rename(JToken token, string[] path, string newName)
        {
            if (token is JArray)
            {
                foreach (var item in token)
                {
                    Rename(item, path, newName);
                }
            }
            else if (token is JObject)
            {
                var property = ((JObject)token).Property(path[0], IgnoreCase);
                if (property != null && path.Length > 1)
                {
                    Rename(property.Value, path.Skip(1).ToArray(), newName);
                }
                else if (property != null)
                {
                    property.Remove();
                    token[newName] = property.Value;
                }
            }
        }

        private static List<string> List(Dictionary<string, string> query, string option)
        {
            string value;
            return query.TryGetValue(option, out value)
                ? value.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0).ToList() : null;
        }

        //--- Records

        /// <summary>
        /// Sets the posted fields: a nested object for a reference becomes a new record of that source,
        /// a list for a collection becomes child records, links to this server's records are kept as "~/" links.
        /// </summary>
        private static JObject Write(Source source, JObject record, JObject values)
        {
            if (record == null)
            {
                record = new JObject { ["id"] = source.Records.Select(r => (int)r["id"]).DefaultIfEmpty().Max() + 1 };
                source.Records.Add(record);
            }

            foreach (var property in values.Properties().Where(p => p.Name != "$uri" && !p.Name.Equals("id", IgnoreCase)))
            {
                string collection, reference;
                if (source.Collections.TryGetValue(property.Name, out collection))
                {
                    var link = collection.Split('.');
                    foreach (var item in property.Value.Children<JObject>())
                    {
                        item[link[1]] = UriOf(source, record);
                        Write(sources[link[0]], null, item);
                    }
                }
                else if (property.Value is JObject && source.References.TryGetValue(property.Name, out reference))
                {
                    record[property.Name] = UriOf(sources[reference], Write(sources[reference], null, (JObject)property.Value));
                }
                else
                {
                    var target = property.Value.Type == JTokenType.String ? Resolve((string)property.Value) : null;
                    record[property.Name] = target != null ? UriOf(target.Item1, target.Item2)
                        : property.Value.Type == JTokenType.String ? Local((string)property.Value) : property.Value;
                }
            }

            record["ModifiedDate"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            return record;
        }

        private static JObject Upload(byte[] body, string contentType, Dictionary<string, string> query)
        {
            var text = Encoding.GetEncoding(28591).GetString(body);
            var boundary = "--" + Regex.Match(contentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            var start = text.IndexOf(boundary, StringComparison.Ordinal) + boundary.Length;
            var contentStart = text.IndexOf("\r\n\r\n", start, StringComparison.Ordinal) + 4;
            var content = new byte[text.IndexOf("\r\n" + boundary, contentStart, StringComparison.Ordinal) - contentStart];
            Array.Copy(body, contentStart, content, 0, content.Length);
            string isAttachment;
            return new JObject
            {
                ["Name"] = Regex.Match(text.Substring(start, contentStart - start), "filename=\"?([^\";\r\n]+)").Groups[1].Value,
                ["Size"] = content.Length,
                ["IsAttachment"] = query.TryGetValue("isAttachment", out isAttachment) && bool.Parse(isAttachment),
                ["Content"] = Convert.ToBase64String(content)
            };
        }

        private static Source Find(string name)
        {
            Source source;
            if (!sources.TryGetValue(name, out source))
            {
                throw new HttpError(404, NotFound);
            }

            return source;
        }

        private static Tuple<Source, JObject> Required(Tuple<Source, JObject> record)
        {
            if (record == null)
            {
                throw new HttpError(405, "A record address is needed here.");
            }

            return record;
        }

        internal static Tuple<Source, JObject> Resolve(string link)
        {
            var match = link == null ? Match.Empty : Regex.Match(Local(link), @"^~/api/([^/(]+)\((\d+)\)$");
            Source source;
            if (!match.Success || !sources.TryGetValue(match.Groups[1].Value, out source))
            {
                return null;
            }

            var record = source.Records.FirstOrDefault(r => (string)r["id"] == match.Groups[2].Value);
            return record == null ? null : Tuple.Create(source, record);
        }

        private static string UriOf(Source source, JObject record)
        {
            return string.Format("~/api/{0}({1})", source.Name, record["id"]);
        }

        internal static string Local(string value)
        {
            return value != null && value.StartsWith(baseUrl, IgnoreCase) ? "~/" + value.Substring(baseUrl.Length) : value;
        }

        private static string Absolute(string value)
        {
            return value != null && value.StartsWith("~/") ? baseUrl + value.Substring(2) : value;
        }

        /// <summary>
        /// The value at a field path such as "Company/CompanyName", following links; "id" is the record's id.
        /// </summary>
        internal static object Value(JObject record, string path)
        {
            var parts = path.Split('/');
            for (var i = 0; record != null; i++)
            {
                var token = record.GetValue(parts[i], IgnoreCase);
                if (i == parts.Length - 1)
                {
                    return token is JValue ? ((JValue)token).Value : token == null ? null : token.ToString();
                }

                var target = token != null && token.Type == JTokenType.String ? Resolve((string)token) : null;
                record = target == null ? null : target.Item2;
            }

            return null;
        }

        internal static int CompareValues(object a, object b)
        {
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }

            decimal x, y;
            DateTime d, e;
            var styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            if (Number(a, out x) && Number(b, out y))
            {
                return x.CompareTo(y);
            }

            if (a is string && b is string && DateTime.TryParse((string)a, CultureInfo.InvariantCulture, styles, out d) &&
                DateTime.TryParse((string)b, CultureInfo.InvariantCulture, styles, out e))
            {
                return d.CompareTo(e);
            }

            return string.Compare(Local(Convert.ToString(a, CultureInfo.InvariantCulture)), Local(Convert.ToString(b, CultureInfo.InvariantCulture)), IgnoreCase);
        }

        private static bool Number(object value, out decimal number)
        {
            if (value is bool)
            {
                number = (bool)value ? 1 : 0;
                return true;
            }

            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        private static JToken ParseJson(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                return JToken.ReadFrom(reader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
            }
        }

        //--- Metadata

        private static JObject Describe(Source source)
        {
            var fields = source.Records.SelectMany(r => r.Properties())
                .Where(p => p.Name != "id" && !source.References.ContainsKey(p.Name) && !source.Collections.ContainsKey(p.Name))
                .GroupBy(p => p.Name)
                .Select(g => new JObject
                {
                    ["Name"] = g.Key,
                    ["Type"] = TypeOf(g.Select(p => p.Value).FirstOrDefault(v => v.Type != JTokenType.Null)),
                    ["Title"] = Regex.Replace(g.Key, "(?<=[a-z])(?=[A-Z0-9])", " "),
                    ["Column"] = g.Key,
                    ["IsDescriptor"] = source.Descriptor.Contains(g.Key),
                    ["DisplayInBrowser"] = source.Browser.Contains(g.Key),
                    ["UseInEditor"] = true,
                    ["BelongsToAnEditableTable"] = true
                });
            var references = source.References.Select(r => new JObject
            {
                ["Name"] = r.Key, ["Title"] = Regex.Replace(r.Key, "(?<=[a-z])(?=[A-Z])", " "), ["Source"] = r.Value,
                ["Columns"] = new JArray(r.Key), ["RefColumns"] = new JArray("id"), ["Relationship"] = "many_to_one"
            }).Concat(source.Collections.Select(c => new JObject
            {
                ["Name"] = c.Key, ["Title"] = c.Key, ["Source"] = c.Value.Split('.')[0],
                ["Columns"] = new JArray("id"), ["RefColumns"] = new JArray(c.Value.Split('.')[1]), ["Relationship"] = "one_to_many"
            }));
            return new JObject
            {
                ["Name"] = source.Name, ["Title"] = source.Title, ["Table"] = source.Name, ["CrmSource"] = source.Name, ["UseInGUI"] = source.UseInGUI,
                ["Fields"] = new JArray(fields.ToList()), ["References"] = new JArray(references.ToList())
            };
        }

        private static string TypeOf(JToken sample)
        {
            switch (sample == null ? JTokenType.String : sample.Type)
            {
                case JTokenType.Integer: return "Int32";
                case JTokenType.Float: return "Decimal";
                case JTokenType.Boolean: return "Boolean";
                default: return Regex.IsMatch((string)sample ?? "", @"^\d{4}-\d\d-\d\dT") ? "DateTime" : "String";
            }
        }

        //--- Actions

        private static JToken Action(string name, Dictionary<string, string> query, HttpListenerRequest request)
        {
            string text;
            switch (name.ToLowerInvariant())
            {
                case "getcontactstosynctooutlook":
                    return ToSync("Person", SysUserOf(query), r => Same(r["Owner"], SysUserOf(query)),
                        "Company", "Phone1>WorkPhone,Company/CompanyName>Name");
                case "getmeetingstosynctooutlook":
                    var sysUser = SysUserOf(query);
                    var monthsBack = query.TryGetValue("monthsBack", out text) ? int.Parse(text) : 0;
                    var attendees = sources["MeetingAttendee"].Records;
                    return ToSync("Meeting", sysUser, r =>
                        (Same(r["Assigned"], sysUser) || attendees.Any(a => Same(a["Meeting"], UriOf(sources["Meeting"], r)) && Same(a["SysUser"], sysUser))) &&
                        (monthsBack <= 0 || CompareValues((string)r["DateStart"], DateTime.UtcNow.AddMonths(-monthsBack).ToString("s")) >= 0),
                        "Assigned,Assigned/Employee,Contact,CrmAttendees,CrmAttendees/SysUser,CrmAttendees/SysUser/Employee,CrmAttendees/SysUser/Contact,CrmAttendees/Contact,CrmContacts,CrmContacts/Contact",
                        "Contact/Email1>Email,CrmAttendees/Contact/Email1>Email,CrmAttendees/SysUser/Contact/Email1>Email,CrmContacts/Contact/Email1>Email");
                case "getmatchedcontactsbyemail":
                    var email = query.TryGetValue("email", out text) ? Uri.UnescapeDataString(text).Replace("''", "'") : "";
                    var companyName = query.TryGetValue("companyName", out text) ? Uri.UnescapeDataString(text).Replace("''", "'") : "";
                    var domains = Regex.Matches(query.TryGetValue("companyEmailDomains", out text) ? text : "", "'((?:[^']|'')*)'").Cast<Match>()
                        .Select(m => WebUtility.UrlDecode(m.Groups[1].Value).Replace("''", "'")).ToList();
                    var databases = request.Headers["AdditionalDatabaseGuids"];
                    if (string.IsNullOrEmpty(databases))
                    {
                        return Matches(email, companyName, domains);
                    }

                    return new JObject(databases.Split(',').Select(d => new JProperty(d, ((JObject)data["Databases"]).Property(d, IgnoreCase) != null
                        ? Matches(email, companyName, domains) : Matches("", "", new List<string>()))));
                case "getsuggestedentitiesthatcanberelatedtocontactorcompany":
                    var contact = "~/api/Person(" + (query.TryGetValue("contactID", out text) ? text : "") + ")";
                    var company = "~/api/Company(" + (query.TryGetValue("companyID", out text) ? text : "") + ")";
                    return new JArray(new[] { "Opportunity", "SupportTicket", "Task" }.SelectMany(s => sources[s].Records
                        .Where(r => Same(r["Contact"], contact) || Same(r["Company"], company))
                        .Select(r => new JObject { ["source_name"] = s, ["object_id"] = (string)r["id"], ["object_name"] = r[s + "Name"] })).ToList());
            }

            throw new HttpError(404, NotFound);
        }

        /// <summary>
        /// The user's records of a synced source with their links relative to the API root, their
        /// Outlook link (SyncId) and IsDeleted; an Outlook link whose record is gone is given as deleted.
        /// </summary>
        private static JArray ToSync(string sourceName, string sysUser, Func<JObject, bool> belongs, string expand, string map)
        {
            var source = sources[sourceName];
            var links = sources["OutlookSync"].Records.Where(s => Same(s["SysUser"], sysUser)).ToList();
            Func<string, JObject> linkOf = uri => links.FirstOrDefault(s => Same(s["Object"], uri));
            var result = new JArray();
            foreach (var record in source.Records.Where(belongs))
            {
                var row = Shape(source, record, new Dictionary<string, string> { { "$expand", expand }, { "$map", map } });
                var link = linkOf(UriOf(source, record));
                row["CrmId"] = UriOf(source, record).Substring(6);
                row["SyncId"] = link == null ? null : UriOf(sources["OutlookSync"], link).Substring(6);
                row["IsDeleted"] = 0;
                if (row["Company"] is JObject)
                {
                    row["CompanyName"] = row["Company"]["Name"];
                }

                result.Add(row);
            }

            foreach (var link in links.Where(s => Local((string)s["Object"]).StartsWith("~/api/" + sourceName + "(", IgnoreCase) && Resolve((string)s["Object"]) == null))
            {
                result.Add(new JObject
                {
                    ["CrmId"] = Local((string)link["Object"]).Substring(6), ["SyncId"] = UriOf(sources["OutlookSync"], link).Substring(6),
                    ["IsDeleted"] = 1, ["ModifiedDate"] = link["ModifiedDate"]
                });
            }

            return result;
        }

        private static JObject Matches(string email, string companyName, List<string> domains)
        {
            Func<JToken, bool> isEmail = v => email.Length > 0 && string.Equals((string)v, email, IgnoreCase);
            var companies = sources["Company"].Records.Where(c => (companyName.Length > 0 && Same(c["CompanyName"], companyName)) ||
                sources["CompanyDomain"].Records.Any(d => Same(d["Company"], UriOf(sources["Company"], c)) && domains.Contains((string)d["Domain"], StringComparer.OrdinalIgnoreCase)));
            return new JObject
            {
                ["Employees"] = new JArray(sources["Employee"].Records.Where(r => isEmail(r["Email"]))
                    .Select(r => new JObject { ["id"] = r["id"], ["FirstName"] = r["FirstName"], ["LastName"] = r["LastName"], ["Email"] = r["Email"] }).ToList()),
                ["Persons"] = new JArray(sources["Person"].Records.Where(r => new[] { "Email1", "Email2", "Email3" }.Any(f => isEmail(r[f])))
                    .Select(r => new JObject { ["ContactId"] = r["id"], ["FirstName"] = r["FirstName"], ["LastName"] = r["LastName"], ["Email"] = email, ["ContactRole"] = r["JobTitle"] }).ToList()),
                ["Companies"] = new JArray(companies.Select(r => new JObject { ["id"] = r["id"], ["Name"] = r["CompanyName"], ["Email"] = r["Email1"] }).ToList())
            };
        }

        private static string SysUserOf(Dictionary<string, string> query)
        {
            string userName;
            var user = data["Users"].FirstOrDefault(u => query.TryGetValue("username", out userName) && string.Equals((string)u["UserName"], userName, IgnoreCase));
            if (user == null)
            {
                throw new HttpError(400, "The user name is unknown.");
            }

            return (string)user["SysUser"];
        }

        private static bool Same(JToken value, string text)
        {
            return value != null && value.Type == JTokenType.String && string.Equals(Local((string)value), Local(text), IgnoreCase);
        }
    }
}
