// Stand-in for the LN server (see Program.cs): its data and the business logic behind the BDE and
// DLL calls the app makes. Seeded from data/ln-data.xml; every reply is computed from this state
// and the request, and the up-sync's Create/Change/Delete calls change it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace LnServer
{
    /// <summary>A functional (BDE) error: sent as HTTP 200 with the exception header and a Result body.</summary>
    public sealed class BdeError : Exception
    {
        public BdeError(string message) : base(message) { }
    }

    public sealed class LnState
    {
        // Primary keys of what the up-sync creates and changes, by element name (the templates of
        // FieldServiceSyncService). A create that leaves out the last one gets it from the server.
        private static readonly Dictionary<string, string[]> Keys = new Dictionary<string, string[]>
        {
            ["MobileFieldServiceOrder"] = new[] { "ServiceOrderId" },
            ["LNVisit"] = new[] { "VisitLineNumber" },
            ["LNVisitAssignment"] = new[] { "AssignmentLineNumber" },
            ["Activity"] = new[] { "ActivityLineNumber" },
            ["Assignment"] = new[] { "AssignmentLineNumber" },
            ["HoursAccounting"] = new[] { "ServiceEngineer", "Year", "Period", "HoursAccountingLineNumber" },
            ["LaborCost"] = new[] { "LaborLineNumber" },
            ["Inspection"] = new[] { "InspectionGuid" },
            ["OtherCost"] = new[] { "OtherLineNumber" },
            ["MaterialCost"] = new[] { "MaterialLineNumber" },
            ["RelatedMaterialOrderLine"] = new[] { "MaterialLineSequenceNumber" },
            ["Note"] = new[] { "BusinessObjectDetailReference", "NoteLineNumber" },
            ["MFS_Hours"] = new[] { "Employee", "Year", "Period", "TransactionType", "HoursLineNumber" },
            ["ServiceCall_v2"] = new[] { "callID" },
            ["MFS_SerializedItem"] = new[] { "ItemCode", "SerialNumber" },
            ["MFS_InstallationGroup"] = new[] { "InstallationGroup" },
            ["Installation"] = new[] { "Line" },
            ["MFS_PhysicalBreakdown"] = new[] { "ParentItem", "ParentSerialNumber", "Position" },
            ["MFS_WarehouseItemInventory"] = new[] { "WarehouseCode", "ItemCode" },
            ["MFS_ItemInventoryByWarehouse"] = new[] { "WarehouseCode", "ItemCode" },
            ["EmployeeGpsData"] = new[] { "employee", "registrationDate" },
        };

        // Fields of uploaded lines that must name an existing master record.
        private static readonly Dictionary<string, (string Bde, string Key, string What)> References = new Dictionary<string, (string, string, string)>
        {
            ["LaborType"] = ("WageType_v2", "wageTypeCode", "Labor type"),
            ["ServiceTask"] = ("ServiceTask_V2", "serviceTaskCode", "Service task"),
            ["Item"] = ("MFS_Item", "ItemCode", "Item"),
            ["Warehouse"] = ("Warehouse_v2", "warehouse", "Warehouse"),
            ["ServiceEngineer"] = ("Employee_v2", "employeeCode", "Employee"),
            ["Employee"] = ("Employee_v2", "employeeCode", "Employee"),
        };

        private static readonly Dictionary<string, string> Operators = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["eq"] = "eq", ["equal"] = "eq", ["ne"] = "ne", ["notequal"] = "ne",
            ["lt"] = "lt", ["lessthan"] = "lt", ["le"] = "le", ["lessthanorequal"] = "le",
            ["gt"] = "gt", ["greaterthan"] = "gt", ["ge"] = "ge", ["greaterthanorequal"] = "ge",
            ["like"] = "like", ["startswith"] = "like",
        };

        private sealed class Change
        {
            public DateTime Time;
            public string ObjectType, Action;
            public string[] Keys;
        }

        private sealed class Mobile
        {
            public int LastLocn;
            public Dictionary<int, string> Replies = new Dictionary<int, string>();
        }

        private XElement _data;
        private readonly Dictionary<string, XElement> _bdes = new Dictionary<string, XElement>();
        private readonly List<Change> _journal = new List<Change>();
        private readonly Dictionary<string, Mobile> _mobiles = new Dictionary<string, Mobile>();
        private readonly Dictionary<int, Queue<XElement>> _iterators = new Dictionary<int, Queue<XElement>>();
        private int _lastIterator;

        /// <summary>The folder of the files uploaded to LN (file_upload) and downloaded from it.</summary>
        public string Files { get; set; }

        public string Environment => (string)_data.Attribute("environment");
        public int Company => (int)_data.Attribute("company");
        public string Tenant => (string)_data.Attribute("tenant");
        public string ClientId => (string)_data.Element("OAuthClient").Attribute("id");
        public string ClientSecret => (string)_data.Element("OAuthClient").Attribute("secret");

        public static LnState Load(string file)
        {
            var text = Regex.Replace(File.ReadAllText(file), @"\{d([+-]\d+)(?: (\d\d):(\d\d))?\}", m =>
                Utc(DateTime.Today.AddDays(int.Parse(m.Groups[1].Value))
                    .AddHours(m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0)
                    .AddMinutes(m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0)));
            var state = new LnState { _data = XElement.Parse(text) };
            foreach (var bde in state._data.Elements("Bde"))
            {
                state._bdes[(string)bde.Attribute("name")] = bde;
                // What was loaded counts as changed now, so a client that synced with an earlier
                // run fetches it again.
                foreach (var record in bde.Elements())
                {
                    state.Journal(bde, record, "change");
                }
            }
            return state;
        }

        private static string Utc(DateTime time)
        {
            return time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        public bool CheckPassword(string user, string password)
        {
            return _data.Elements("User").Any(u => (string)u.Attribute("name") == user && (string)u.Attribute("password") == password);
        }

        public XElement ConnectResponse(string user, int timeout)
        {
            return new XElement("ConnectResponse",
                new XElement("company", Company),
                new XElement("companydesc", (string)_data.Attribute("companyDescription")),
                new XElement("lnuser", user),
                new XElement("userdesc", (string)_data.Elements("User").First(u => (string)u.Attribute("name") == user).Attribute("description")),
                new XElement("timeout", timeout),
                new XElement("backendid", (string)_data.Attribute("backendId")));
        }

        private XElement Records(string bde)
        {
            if (!_bdes.TryGetValue(bde, out var records))
            {
                _bdes[bde] = records = new XElement("Bde", new XAttribute("name", bde));
            }
            return records;
        }

        private string Engineer(string user)
        {
            var employee = Records("Employee_v2").Elements().FirstOrDefault(e => (string)e.Element("loginCode") == user);
            return (string)employee?.Element("employeeCode") ?? throw new BdeError("No employee has login code " + user);
        }

        // ---------------------------------------------------------------- DLL calls

        /// <summary>Runs a DLL function; returns its return value, or null for a function without one.</summary>
        public string Dll(string dll, string function, List<string> arguments)
        {
            switch (dll + "." + function)
            {
                case "ottstpmobile.register.new.mobile.service":
                    var id = "MOB" + (_mobiles.Count + 1).ToString("D9");
                    _mobiles[id] = new Mobile();
                    return id;
                case "ottstpmobile.get.last.locn":
                    return _mobiles.TryGetValue(arguments.FirstOrDefault() ?? "", out var mobile) ? mobile.LastLocn.ToString() : "-1";
                case "otssocdll8304.tssoc.dll8304.set.app.protocol.version":
                    return null;
                default:
                    throw new InvalidOperationException("Function " + function + " not found in " + dll);
            }
        }

        // ---------------------------------------------------------------- BDE calls

        /// <summary>Answers one BDE request; the reply's root is {method}Response.</summary>
        public XElement Bde(string user, string bde, string method, XElement request)
        {
            var control = request.Element("ControlArea");
            var data = request.Element("DataArea");
            var model = data?.Elements().FirstOrDefault();
            switch (method)
            {
                case "List":
                    return List(bde, control, model);
                case "Show" when bde == "MFS_Initialize":
                    return Show(method, Initialize(user, model));
                case "Show" when bde == "MFS_LatestChangesLog":
                    return Show(method, ChangesLog(model));
                case "Show" when bde == "MFS_Parameters":
                    var employee = (string)model?.Element("EmployeeCode");
                    return Show(method, new XElement("MFS_Parameters",
                        new XElement("EmployeeCode", string.IsNullOrEmpty(employee) ? Engineer(user) : employee),
                        _data.Element("MFS_Parameters").Elements()));
                case "Show" when bde == "WorkBenchLabels":
                    return Show(method, Labels(model));
                case "FileUploadAllowed" when bde == "ExternalFileUpload":
                    return Show(method, new XElement(bde, new XElement("IsFileUploadAllowed",
                        _data.Elements("ExternalFileUpload").Elements("User").Any(u => u.Value == user) ? "yes" : "no")));
                case "CompleteFileUpload" when bde == "ExternalFileUpload":
                    return Show(method, CompleteFileUpload(user, model));
                case "GetSettings" when bde == "MFS_Document":
                    return Show(method, new XElement(bde, new XElement("LoginCode", user), _data.Element("DocumentSettings").Elements()));
                case "GetMetaData" when bde == "MFS_Document":
                    return Show(method, new XElement(bde, DocumentObject(model), new XElement("uniqueIdents",
                        Documents(model).Select(d => d.Element("uniqueIdent")))));
                case "UploadFile" when bde == "MFS_Document":
                    return Show(method, UploadDocument(model));
                case "DownloadFile" when bde == "MFS_Document":
                    var document = Documents(model).FirstOrDefault(d => (string)d.Element("uniqueIdent").Element("fileID") == (string)model.Element("fileID"))
                        ?? throw new BdeError("Document " + (string)model?.Element("Filename") + " does not exist");
                    var copy = Guid.NewGuid().ToString("N") + ".tmp";
                    File.Copy(Path.Combine(Files, (string)document.Element("File")), Path.Combine(Files, copy));
                    return Show(method, new XElement(bde, DocumentObject(model), document.Element("uniqueIdent").Element("filename"), new XElement("Tempfile", copy),
                        new XElement("LastModificationDate", (string)document.Element("uniqueIdent").Element("modificationdate"))));
                case "Create":
                case "Change":
                case "Delete":
                    return Upload(user, bde, method, control, data);
                default:
                    throw new BdeError("Method " + method + " of " + bde + " is not available");
            }
        }

        private static XElement Show(string method, XElement model)
        {
            return new XElement(method + "Response", new XElement("DataArea", model));
        }

        private XElement Initialize(string user, XElement request)
        {
            var engineer = (string)request?.Element("ServiceEngineer");
            if (string.IsNullOrEmpty(engineer))
            {
                engineer = Engineer(user);
            }
            else if (!Records("Employee_v2").Elements().Any(e => (string)e.Element("employeeCode") == engineer))
            {
                throw new BdeError("Service engineer " + engineer + " does not exist");
            }
            var settings = _data.Element("MFS_Initialize");
            // Features must come last: the client stops reading the model after it.
            return new XElement("MFS_Initialize",
                new XElement("ServiceEngineer", engineer),
                new XElement("FinancialCompany", Company),
                settings.Elements().Where(e => e.Name != "Features"),
                new XElement("AppProtocolVersion", (int?)request?.Element("AppProtocolVersion") ?? 1),
                settings.Element("Features"));
        }

        private static readonly string[] DocumentKeys = { "BusinessObjectType", "BusinessObject", "BusinessObjectLine", "BusinessObjectDetail" };

        /// <summary>The business object a document request names.</summary>
        private static IEnumerable<XElement> DocumentObject(XElement request)
        {
            return DocumentKeys.Select(k => new XElement(k, (string)request?.Element(k) ?? ""));
        }

        /// <summary>The documents LN holds for the business object a request names.</summary>
        private IEnumerable<XElement> Documents(XElement request)
        {
            return Records("MFS_Document").Elements().Where(d => DocumentKeys.All(k => (string)d.Element(k) == ((string)request?.Element(k) ?? "")));
        }

        /// <summary>
        /// An uploaded temporary file becomes a document of the business object, if documents of
        /// its type may be uploaded.
        /// </summary>
        private XElement UploadDocument(XElement request)
        {
            var type = (string)request?.Element("BusinessObjectType");
            var temp = Path.Combine(Files, Path.GetFileName((string)request?.Element("Tempfile") ?? ""));
            if (!_data.Element("DocumentSettings").Elements().Any(t => (string)t.Element("BusinessObjectType") == type && (string)t.Element("UploadEnabled") == "true"))
            {
                throw new BdeError("Documents of " + type + " cannot be uploaded");
            }
            if (!File.Exists(temp))
            {
                throw new BdeError("File " + (string)request.Element("Tempfile") + " was not uploaded");
            }
            var number = Records("MFS_Document").Elements().Count() + 1;
            var stored = "document-" + number + Path.GetExtension((string)request.Element("Filename"));
            File.Move(temp, Path.Combine(Files, stored), true);
            // The document system gives its dates with their zone offset.
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss'+00:00'", CultureInfo.InvariantCulture);
            var ident = new XElement("uniqueIdent", new XElement("pid", "DOC" + number.ToString("D6")), new XElement("fileID", "FILE" + number.ToString("D6")),
                new XElement("documentType", "general"), new XElement("filename", (string)request.Element("Filename")),
                new XElement("filesize", new FileInfo(Path.Combine(Files, stored)).Length), new XElement("mimetype", "application/octet-stream"),
                new XElement("creationdate", now), new XElement("modificationdate", now), new XElement("dms", "standin"));
            Records("MFS_Document").Add(new XElement("Document", DocumentObject(request), ident, new XElement("File", stored)));
            return new XElement("MFS_Document", DocumentObject(request), request.Element("Filename"), ident);
        }

        /// <summary>An uploaded temporary file is kept under the name the client gives it.</summary>
        private XElement CompleteFileUpload(string user, XElement request)
        {
            var temp = Path.Combine(Files, Path.GetFileName((string)request?.Element("Tempfile") ?? ""));
            var name = Path.GetFileName((string)request?.Element("Filename") ?? "");
            if (!_data.Elements("ExternalFileUpload").Elements("User").Any(u => u.Value == user))
            {
                throw new BdeError("User " + user + " may not upload files");
            }
            if (name == "" || !File.Exists(temp))
            {
                throw new BdeError("File " + (string)request?.Element("Tempfile") + " was not uploaded");
            }
            File.Move(temp, Path.Combine(Files, name), true);
            return new XElement("ExternalFileUpload", new XElement("Filename", name), new XElement("Tempfile", Path.GetFileName(temp)));
        }

        private XElement ChangesLog(XElement request)
        {
            var start = request?.Element("StartTime");
            var end = DateTime.UtcNow;
            end = end.AddTicks(-(end.Ticks % TimeSpan.TicksPerSecond));
            var reply = new XElement("MFS_LatestChangesLog", new XElement("EndTime", Utc(end)));
            if (start == null || string.IsNullOrEmpty(start.Value))
            {
                reply.Add(new XElement("InitialLoad", "true"));
                return reply;
            }
            var since = DateTime.Parse(start.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            reply.Add(new XElement("StartTime", start.Value), new XElement("InitialLoad", "false"));
            foreach (var change in _journal.Where(c => c.Time > since))
            {
                reply.Add(new XElement("Object",
                    new XElement("ObjectType", change.ObjectType),
                    change.Keys.Select((k, i) => new XElement("Key" + (i + 1), k)),
                    new XElement("Action", change.Action),
                    new XElement("TransactionDate", Utc(change.Time))));
            }
            return reply;
        }

        private XElement Labels(XElement request)
        {
            var language = (string)request?.Element("Language");
            var sets = _data.Elements("WorkBenchLabels");
            var labels = sets.FirstOrDefault(s => (string)s.Attribute("Language") == language) ?? sets.First();
            return new XElement("WorkBenchLabels",
                new XElement("WorkBench", (string)request?.Element("WorkBench")),
                new XElement("Language", (string)labels.Attribute("Language")),
                new XElement("Labels", labels.Elements()));
        }

        // ---------------------------------------------------------------- List

        private XElement List(string bde, XElement control, XElement model)
        {
            var reply = new XElement("ListResponse");
            int iterator = (int?)control?.Element("iteratorID") ?? 0;
            int fetchSize = (int?)control?.Element("iteratorFetchSize") ?? 0;
            Queue<XElement> pending;
            if (iterator != 0)
            {
                if (!_iterators.TryGetValue(iterator, out pending))
                {
                    throw new BdeError("Iterator " + iterator + " does not exist");
                }
                _iterators.Remove(iterator);
                if ((string)control.Element("paging") == "clear")
                {
                    return reply;
                }
            }
            else
            {
                var filter = control?.Element("Filter")?.Elements().FirstOrDefault();
                pending = new Queue<XElement>(Records(bde).Elements()
                    .Where(r => (filter == null || Matches(filter, r, bde)) && MatchesModel(model, r))
                    .Select(r => new XElement(r)));
            }
            var page = new XElement("DataArea");
            for (int count = 0; pending.Count > 0 && (fetchSize <= 0 || count < fetchSize); count++)
            {
                page.Add(pending.Dequeue());
            }
            if (pending.Count > 0)
            {
                _iterators[++_lastIterator] = pending;
                reply.Add(new XElement("ControlArea", new XElement("iteratorID", _lastIterator)));
            }
            reply.Add(page);
            return reply;
        }

        private static bool Matches(XElement expression, XElement record, string bde)
        {
            var children = expression.Elements().Where(e => e.Name == "LogicalExpression" || e.Name == "ComparisonExpression");
            if (expression.Name == "LogicalExpression")
            {
                return ((string)expression.Element("logicalOperator"))?.ToLowerInvariant() == "or"
                    ? children.Any(e => Matches(e, record, bde))
                    : children.All(e => Matches(e, record, bde));
            }
            var names = expression.Elements("attributeName").Select(e => e.Value).ToList();
            var left = FieldValue(record, names[0], bde);
            var right = names.Count > 1 ? FieldValue(record, names[1], bde) : (string)expression.Element("instanceValue") ?? "";
            var op = Operators.TryGetValue((string)expression.Element("comparisonOperator") ?? "", out var o) ? o : "eq";
            if (op == "like")
            {
                return Regex.IsMatch(left, "^" + Regex.Escape(right).Replace("\\*", ".*").Replace("%", ".*") + (right.Contains('*') || right.Contains('%') ? "$" : ""));
            }
            // A date compares with the date part of a date and time.
            if (right.Length == 10 && left.Length > 10 && left[10] == 'T')
            {
                left = left.Substring(0, 10);
            }
            int c = decimal.TryParse(left, NumberStyles.Number, CultureInfo.InvariantCulture, out var l)
                && decimal.TryParse(right, NumberStyles.Number, CultureInfo.InvariantCulture, out var r) ? l.CompareTo(r) : string.CompareOrdinal(left, right);
            switch (op)
            {
                case "ne": return c != 0;
                case "lt": return c < 0;
                case "le": return c <= 0;
                case "gt": return c > 0;
                case "ge": return c >= 0;
                default: return c == 0;
            }
        }

        /// <summary>The value at "Bde.field[.sub]" in a record; "" when it has none.</summary>
        private static string FieldValue(XElement record, string attribute, string bde)
        {
            var path = attribute.StartsWith(bde + ".") ? attribute.Substring(bde.Length + 1) : attribute;
            XElement element = record;
            foreach (var name in path.Split('.'))
            {
                element = element?.Element(name);
            }
            return element?.Value ?? "";
        }

        /// <summary>
        /// The List's DataArea narrows the records: each value it holds must be found under that
        /// name in the record (an order's assignments hold its engineers), unless the records carry
        /// no such field. A WhereClause holds "(Key = 'value' AND ...) OR (...)".
        /// </summary>
        private static bool MatchesModel(XElement model, XElement record)
        {
            if (model == null)
            {
                return true;
            }
            foreach (var parameter in model.Elements().Where(e => !e.HasElements))
            {
                if (parameter.Name == "WhereClause")
                {
                    if (!Regex.Matches(parameter.Value, @"\(([^()]*)\)").Any(group =>
                        Regex.Matches(group.Groups[1].Value, @"(\w+) = '((?:[^']|'')*)'").All(c =>
                            (string)record.Element(c.Groups[1].Value) == c.Groups[2].Value.Replace("''", "'"))))
                    {
                        return false;
                    }
                }
                else if (record.DescendantsAndSelf(parameter.Name).Any() && !record.Descendants(parameter.Name).Any(e => e.Value == parameter.Value))
                {
                    return false;
                }
            }
            return true;
        }

        // ---------------------------------------------------------------- Up sync

        private XElement Upload(string user, string bde, string method, XElement control, XElement data)
        {
            var mobileId = (string)control?.Element("mobileId");
            int locn = (int?)control?.Element("mobileLocn") ?? -1;
            _mobiles.TryGetValue(mobileId ?? "", out var mobile);
            // A transport id already processed is a resend: it gets the reply it got before.
            if (mobile != null && locn <= mobile.LastLocn && mobile.Replies.TryGetValue(locn, out var earlier))
            {
                return XElement.Parse(earlier);
            }

            // The change is made on a copy, kept only when every part of it succeeds.
            var records = new XElement(Records(bde));
            var created = new Dictionary<string, string>();
            var echo = new XElement("DataArea");
            var changed = new List<(XElement Record, string Action)>();
            foreach (var root in data?.Elements() ?? Enumerable.Empty<XElement>())
            {
                if (root.Name != bde)
                {
                    throw new BdeError("Element " + root.Name + " does not belong to " + bde);
                }
                echo.Add(Apply(records, root, method.ToLowerInvariant(), created, out var record));
                changed.Add((record, record.Parent == null ? "delete" : "change"));
            }
            // LN registers a new call with the user who takes it as its call taker.
            foreach (var (record, _) in changed.Where(c => bde == "ServiceCall_v2" && c.Record.Element("callTaker") == null))
            {
                record.Add(new XElement("callTaker", user), new XElement("callStatus", "regist"));
            }
            // LN fills in a new note's creator and dates (read-only fields): the user who sends it, now.
            foreach (var note in changed.SelectMany(c => c.Record.DescendantsAndSelf("Note")).Where(n => n.Element("CreatedByCode") == null))
            {
                var name = (string)_data.Elements("User").First(u => (string)u.Attribute("name") == user).Attribute("description");
                var now = Utc(DateTime.Now);
                note.Elements().Where(e => e.Name.LocalName.StartsWith("Creat") || e.Name.LocalName.StartsWith("LastModifi")).Remove();
                note.Add(new XElement("CreatedByCode", user), new XElement("CreatedByName", name), new XElement("CreationDate", now),
                    new XElement("LastModifiedByCode", user), new XElement("LastModifiedByName", name), new XElement("LastModificationDate", now));
            }
            _bdes[bde] = records;
            foreach (var (record, action) in changed)
            {
                Journal(records, record, action);
            }

            var reply = new XElement(method + "Response", echo);
            if (mobile != null && locn > 0)
            {
                mobile.LastLocn = Math.Max(mobile.LastLocn, locn);
                mobile.Replies[locn] = reply.ToString(SaveOptions.DisableFormatting);
            }
            return reply;
        }

        /// <summary>
        /// Applies one element of the request (actionType create, change, delete or unchanged) to
        /// the records under parent and returns the path to it with its keys, server-assigned keys
        /// included, for the reply.
        /// </summary>
        private XElement Apply(XElement parent, XElement request, string action, Dictionary<string, string> created, out XElement found)
        {
            var name = request.Name.LocalName;
            XElement record;
            if (!Keys.TryGetValue(name, out var keys))
            {
                throw new BdeError(name + " cannot be changed");
            }
            action = (string)request.Attribute("actionType") ?? action;
            if (action == "create")
            {
                record = new XElement(name, keys.Select(k => (Key: k, Value: KeyValue(request, name, k, created)))
                    .Where(k => k.Value != null).Select(k => new XElement(k.Key, k.Value)));
            }
            else
            {
                var values = keys.Select(k => KeyValue(request, name, k, created)).ToArray();
                record = parent.Elements(name).FirstOrDefault(r => keys.Select((k, i) => (string)r.Element(k) == values[i]).All(b => b));
                if (record == null && name == "MFS_WarehouseItemInventory" && Records("MFS_WarehouseItem").Elements()
                    .Any(w => (string)w.Element("WarehouseCode") == values[0] && (string)w.Element("ItemCode") == values[1]))
                {
                    // LN keeps the inventory of every warehouse item.
                    parent.Add(record = new XElement(name, keys.Select((k, i) => new XElement(k, values[i]))));
                }
                if (record == null)
                {
                    throw new BdeError(name + " " + string.Join(" ", values) + " does not exist");
                }
            }
            if (action == "create" || action == "change")
            {
                foreach (var field in request.Elements().Where(e => !keys.Contains(e.Name.LocalName) && !Keys.ContainsKey(e.Name.LocalName)))
                {
                    if (References.TryGetValue(field.Name.LocalName, out var reference) && !field.HasElements && field.Value != ""
                        && !Records(reference.Bde).Elements().Any(r => (string)r.Element(reference.Key) == field.Value))
                    {
                        throw new BdeError(reference.What + " " + field.Value + " does not exist");
                    }
                    var copy = new XElement(field.Name, field.Nodes());
                    var existing = record.Element(field.Name);
                    if (existing != null)
                    {
                        existing.ReplaceWith(copy);
                    }
                    else
                    {
                        record.Add(copy);
                    }
                }
                // A visit report uploaded before its visit (file_upload) is kept under the file
                // name the visit gives it.
                var tempfile = Path.Combine(Files, Path.GetFileName((string)record.Element("VisitReportTempfile") ?? ""));
                var reportName = Path.GetFileName((string)record.Element("VisitReportFilename") ?? "");
                if (reportName != "" && File.Exists(tempfile))
                {
                    File.Move(tempfile, Path.Combine(Files, reportName), true);
                }
                var toChange = record.Element("ToChangeQuantity");
                if (toChange != null)
                {
                    // A material line's ToChangeQuantity is what was used since its last upload:
                    // it is booked onto the actual quantity and is 0 again, in its unit.
                    var actual = record.Element("ActualQuantity");
                    actual?.Remove();
                    var used = decimal.Parse((string)actual?.Element("Value") ?? "0", CultureInfo.InvariantCulture)
                        + decimal.Parse((string)toChange.Element("Value") ?? "0", CultureInfo.InvariantCulture);
                    record.Add(new XElement("ActualQuantity", new XElement("Value", used), toChange.Element("UOM")));
                    toChange.SetElementValue("Value", 0);
                }
                var toBeDelivered = record.Element("ToBeDeliveredQuantity");
                if (name == "MaterialCost" && (string)record.Element("Source") == "on.order" && toBeDelivered != null && record.Element("RelatedMaterialOrderLine") == null)
                {
                    // Material ordered on a service order is delivered by a warehouse order from
                    // the department's warehouse, to the service car or to the customer.
                    var toCar = (string)record.Element("DeliverOrderedMaterialTo") == "service.car";
                    var lines = parent.AncestorsAndSelf().Last().Descendants("RelatedMaterialOrderLine").Count();
                    record.Add(new XElement("RelatedMaterialOrderLine", new XElement("MaterialLineSequenceNumber", 1),
                        new XElement("RelatedBusinessObjectType", "wh"), new XElement("RelatedBusinessObject", "WHO" + (lines + 1).ToString("D6")),
                        new XElement("RelatedBusinessObjectLine", 10), new XElement("Status", "whinh.lstb.planned"), new XElement("OrderedQuantity", toBeDelivered.Nodes()),
                        new XElement("ShipFromType", "warehouse"), new XElement("ShipFromCode", (string)_data.Element("MFS_Initialize").Element("DepartmentWarehouse")),
                        new XElement("ShipToType", toCar ? "warehouse" : "partner"),
                        new XElement("ShipToCode", toCar ? (string)record.Element("Warehouse") : (string)parent.Parent?.Element("ShipToBusinessPartner"))));
                }
                if (name == "Inspection" && action == "create")
                {
                    // LN numbers a new inspection after the activity's others, in its own range
                    // (below the device's, from 900000), and lets the engineer change it.
                    var last = parent.Elements(name).Select(i => (int?)i.Element("SortLineNumber") ?? 0).Where(n => n < 900000).DefaultIfEmpty(0).Max();
                    record.SetElementValue("SortLineNumber", last + 10);
                    record.SetElementValue("IsAllowedToChange", "yes");
                }
                var ordered = record.Element("OrderedQuantity");
                if (ordered != null)
                {
                    // A bench-stock order puts its quantity on order for the warehouse: a transfer
                    // order line from the department's warehouse.
                    ordered.Remove();
                    var onOrder = record.Element("OnOrderQuantity");
                    onOrder?.Remove();
                    var quantity = decimal.Parse((string)ordered.Element("Value") ?? "0", CultureInfo.InvariantCulture);
                    var lines = parent.AncestorsAndSelf().Last().Descendants("MaterialOrderLine").Count();
                    record.Add(new XElement("OnOrderQuantity", new XElement("Value", quantity + decimal.Parse((string)onOrder?.Element("Value") ?? "0", CultureInfo.InvariantCulture)), ordered.Element("UOM")),
                        new XElement("MaterialOrderLine", new XElement("OrderOrigin", "transfer"), new XElement("OrderNumber", "TRF" + (lines + 1).ToString("D6")),
                            new XElement("OrderLineNumber", 10), new XElement("OrderLineSequenceNumber", 1), new XElement("OrderedQuantity", ordered.Nodes()),
                            new XElement("ShipFromType", "warehouse"), new XElement("ShipFromCode", (string)_data.Element("MFS_Initialize").Element("DepartmentWarehouse")),
                            new XElement("Status", "whinh.lstb.planned")));
                }
            }
            if (action == "create")
            {
                HandOutKeys(parent, record, keys, created);
                parent.Add(record);
            }
            found = record;
            var echo = new XElement(name, keys.Select(k => new XElement(k, (string)record.Element(k))));
            if (action == "delete")
            {
                record.Remove();
                return echo;
            }
            foreach (var child in request.Elements().Where(e => Keys.ContainsKey(e.Name.LocalName)))
            {
                echo.Add(Apply(record, child, "unchanged", created, out _));
            }
            return echo;
        }

        /// <summary>A key's value in a request; a parent created earlier in the same request is named by its local key.</summary>
        private static string KeyValue(XElement request, string name, string key, Dictionary<string, string> created)
        {
            var element = request.Element(key);
            if (element?.Element("AutoLogicalKey") != null)
            {
                return created.TryGetValue(name + "." + key, out var value) ? value
                    : throw new BdeError(name + " " + element.Value + " was not created in this request");
            }
            return (string)element;
        }

        private static void HandOutKeys(XElement parent, XElement record, string[] keys, Dictionary<string, string> created)
        {
            var name = record.Name.LocalName;
            if (keys.Contains("Period") && record.Element("Period") == null)
            {
                // Hours are booked per ISO week.
                var time = ((DateTime?)record.Element("StartTime") ?? (DateTime?)record.Element("RegistrationDate") ?? DateTime.UtcNow).ToUniversalTime();
                record.Add(new XElement("Year", ISOWeek.GetYear(time)), new XElement("Period", ISOWeek.GetWeekOfYear(time)));
                if (name == "MFS_Hours" && record.Element("RegistrationDate") == null)
                {
                    record.Add(new XElement("RegistrationDate", Utc(time.Date)));
                }
            }
            var last = keys.Last();
            if (record.Element(last) == null)
            {
                // Numbers run on from the highest one the records hold, so they stay unique.
                var top = parent.AncestorsAndSelf().Last().Descendants(last).Select(e => e.Value)
                    .Select(v => Regex.Match(v, @"^(.*?)(\d+)$")).Where(m => m.Success)
                    .OrderByDescending(m => long.Parse(m.Groups[2].Value)).FirstOrDefault();
                var value = last.EndsWith("Guid") ? Guid.NewGuid().ToString()
                    : top == null ? "1"
                    : top.Groups[1].Value + (long.Parse(top.Groups[2].Value) + 1).ToString(new string('0', top.Groups[2].Length));
                record.Add(new XElement(last, value));
                created[name + "." + last] = value;
            }
            var missing = keys.FirstOrDefault(k => record.Element(k) == null);
            if (missing != null)
            {
                throw new BdeError(missing + " is mandatory for " + name);
            }
        }

        private void Journal(XElement bde, XElement record, string action)
        {
            var objectType = (string)bde.Attribute("objectType");
            if (objectType != null)
            {
                _journal.Add(new Change
                {
                    Time = DateTime.UtcNow,
                    ObjectType = objectType,
                    Action = action,
                    Keys = ((string)bde.Attribute("keys")).Split(',').Select(k => k == "" ? "" : (string)record.Element(k) ?? "").ToArray(),
                });
            }
        }
    }
}
