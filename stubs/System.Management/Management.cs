// A stand-in for WMI's System.Management, for machines without WMI. It answers queries from the
// XML file that the environment variable WMI_REPOSITORY names: an element is an object, its name
// the class, its attributes the properties, its first attribute the key. An element is associated
// with its parent element (other than the root) and with its child elements.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        static readonly XElement Repository = XDocument.Load(Environment.GetEnvironmentVariable("WMI_REPOSITORY")).Root;
        readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public IEnumerable<ManagementObject> Get()
        {
            var options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
            Match select = Regex.Match(query, @"^select \* from (\w+)(?: where (\w+) like '(.*)')?$", options);
            if (select.Success)
            {
                // In the literal, \\ stands for \ and \' for '; % is any run of characters, _ any one.
                string pattern = Regex.Escape(Regex.Replace(select.Groups[3].Value, @"\\(.)", "$1"));
                var like = new Regex("^" + pattern.Replace("%", ".*").Replace("_", ".") + "$", options);
                return Repository.Descendants()
                    .Where(o => ManagementObject.IsOf(o, select.Groups[1].Value))
                    .Where(o => !select.Groups[2].Success || like.IsMatch((string)o.Attribute(select.Groups[2].Value)))
                    .Select(o => new ManagementObject(o));
            }
            Match path = Regex.Match(query, @"^associators of \{(\w+)\.(\w+)='(.*)'\}$", options);
            if (!path.Success) { throw new NotSupportedException(query); }
            return Repository.Descendants()
                .Where(o => ManagementObject.IsOf(o, path.Groups[1].Value) && (string)o.Attribute(path.Groups[2].Value) == path.Groups[3].Value)
                .SelectMany(o => new ManagementObject(o).Associated());
        }
    }

    public class ManagementObject
    {
        readonly XElement element;

        internal ManagementObject(XElement element) { this.element = element; }

        public object this[string property] => (string)element.Attribute(property);

        public IEnumerable<ManagementObject> GetRelated(string className) =>
            Associated().Where(o => IsOf(o.element, className));

        internal IEnumerable<ManagementObject> Associated() =>
            new[] { element.Parent }.Where(p => p != element.Document.Root).Concat(element.Elements())
                .Select(e => new ManagementObject(e));

        internal static bool IsOf(XElement element, string className) =>
            element.Name.LocalName.Equals(className, StringComparison.OrdinalIgnoreCase);

        public override string ToString()
        {
            XAttribute key = element.FirstAttribute;
            return element.Name.LocalName + "." + key.Name + "=\"" + key.Value + "\"";
        }
    }
}
