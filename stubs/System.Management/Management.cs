// Stand-in for System.Management (WMI), not Microsoft's library: Mono's own throws
// NotImplementedException and there is no WMI off Windows. Only the members that
// HypervTools calls; queries, paths and methods are answered by HypervHost.
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace System.Management
{
    public class ConnectionOptions
    {
    }

    public class ObjectGetOptions
    {
    }

    public class EnumerationOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public enum TextFormat
    {
        WmiDtd20 = 2
    }

    // Every host and namespace is served from the one stand-in host.
    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options) {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path) {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string query) {
            QueryString = query;
        }
    }

    public class ManagementObjectSearcher
    {
        readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) {
            this.query = query;
        }

        public ManagementObjectCollection Get() {
            return new ManagementObjectCollection(HypervHost.Query(query.QueryString));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() {
            return objects.GetEnumerator();
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal string ClassName;
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(string className) {
            ClassName = className;
        }

        /// <summary>
        /// In this stub, reading a property that was never set throws KeyNotFoundException, where
        /// System.Management throws ManagementException; names match ignoring case.
        /// </summary>
        public object this[string propertyName] {
            get { return Properties[propertyName]; }
            set { Properties[propertyName] = value; }
        }

        public void Dispose() {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        // the element of the host's state that holds this object (null for services and jobs)
        internal XElement Element;

        internal ManagementObject(string className, string path) : base(className) {
            Path = new ManagementPath(path);
        }

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(null) {
            Path = path;
        }

        public ManagementPath Path { get; private set; }

        public void Get() {
            ManagementObject current = HypervHost.Find(Path.Path);
            // An unknown path throws ArgumentException in this stub, unlike System.Management,
            // which throws ManagementException.
            if (current == null)
                throw new ArgumentException("Not found: " + Path.Path);
            ClassName = current.ClassName;
            Properties.Clear();
            foreach (KeyValuePair<string, object> property in current.Properties)
                Properties[property.Key] = property.Value;
        }

        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier, string relatedQualifier, string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options) {
            // This stub uses only relationshipClass and ignores the related class, the qualifiers,
            // the roles and the options.
            return new ManagementObjectCollection(HypervHost.Related(this, relationshipClass));
        }

        public ManagementBaseObject GetMethodParameters(string methodName) {
            // This stub returns an empty parameter object for any name, whereas System.Management
            // builds it from the method's definition and rejects an unknown method.
            return new ManagementBaseObject("__PARAMETERS");
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options) {
            return HypervHost.Invoke(this, methodName, inParameters);
        }

        // WMI DTD 2.0: <INSTANCE CLASSNAME="…"><PROPERTY NAME="…" TYPE="…"><VALUE>…</VALUE></PROPERTY>…</INSTANCE>
        public string GetText(TextFormat format) {
            XElement instance = new XElement("INSTANCE", new XAttribute("CLASSNAME", ClassName));
            foreach (KeyValuePair<string, object> property in Properties) {
                string type = property.Value is string ? "string" : property.Value.GetType().Name.ToLower();
                instance.Add(new XElement("PROPERTY", new XAttribute("NAME", property.Key), new XAttribute("TYPE", type), new XElement("VALUE", property.Value)));
            }
            return instance.ToString(SaveOptions.DisableFormatting);
        }
    }
}
