// Stand-in for IIS's management library Microsoft.Web.Administration (not served on NuGet): the
// configuration-element part. Only the members that 002's IsapiController calls are here. Every
// element is an XML element of applicationHost.config, found again on each use; one that does not
// exist yet reads as empty and is created (with any missing parents) when something is written
// to it. There is no IIS schema: no schema defaults, no duplicate-key checks, and a <location>
// section holds only its own entries, not those inherited from the top level.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>An XML element of applicationHost.config; the indexer reads and writes its attributes.</summary>
    public class ConfigurationElement
    {
        // Finds the element; with true, creates it (and its missing parents) if it is not there.
        private readonly Func<bool, XElement> resolve;

        internal ConfigurationElement(Func<bool, XElement> resolve)
        {
            this.resolve = resolve;
        }

        internal ConfigurationElement(XElement element)
            : this(_ => element)
        {
        }

        internal Func<bool, XElement> Resolve => resolve;

        internal XElement Find() => resolve(false);

        internal XElement FindOrCreate() => resolve(true);

        /// <summary>
        /// The attribute's text, or null when the attribute is not written. Setting null removes it.
        /// </summary>
        public object this[string attributeName]
        {
            get => Find()?.Attribute(attributeName)?.Value;
            set => FindOrCreate().SetAttributeValue(attributeName, Format(value));
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case bool b:
                    return b ? "true" : "false"; // IIS writes booleans in lower case.
                case Enum e:
                    return e.ToString();
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        // The child element with this name; created on write.
        internal static Func<bool, XElement> Child(Func<bool, XElement> parent, string name)
        {
            return create =>
            {
                var p = parent(create);
                if (p == null)
                    return null;
                var child = p.Element(name);
                if (child == null && create)
                {
                    child = new XElement(name);
                    p.Add(child);
                }
                return child;
            };
        }
    }

    /// <summary>
    /// The items of a collection element: its child elements named <c>itemName</c>, or, when that is
    /// null, all its children except &lt;clear/&gt; and &lt;remove/&gt;.
    /// </summary>
    public abstract class ConfigurationElementCollectionBase<T> : ConfigurationElement, IEnumerable<T>
        where T : ConfigurationElement
    {
        private readonly string itemName;

        internal ConfigurationElementCollectionBase(Func<bool, XElement> resolve, string itemName)
            : base(resolve)
        {
            this.itemName = itemName;
        }

        internal abstract T Wrap(XElement element);

        private bool IsItem(XElement element)
        {
            var name = element.Name.LocalName;
            return itemName != null ? name == itemName : name != "clear" && name != "remove";
        }

        // A snapshot, so the collection can be changed while the caller goes through it.
        private List<T> Items()
        {
            var container = Find();
            if (container == null)
                return new List<T>();
            return container.Elements().Where(IsItem).Select(Wrap).ToList();
        }

        public T this[int index] => Items()[index];

        /// <summary>A new element with this tag name, not yet in the collection: pass it to Add.</summary>
        public T CreateElement(string elementTagName) => Wrap(new XElement(elementTagName));

        /// <summary>Appends the element; the collection's XML element is created if missing.</summary>
        public T Add(T element)
        {
            var xml = element.Find();
            if (xml.Parent != null)
                throw new InvalidOperationException("The element is already in a collection.");
            FindOrCreate().Add(xml);
            return element;
        }

        public void Remove(T element)
        {
            var xml = element.Find();
            if (xml == null || xml.Parent != Find())
                throw new InvalidOperationException("The element is not in this collection.");
            xml.Remove();
        }

        public IEnumerator<T> GetEnumerator() => Items().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A collection of plain elements, such as the &lt;filter&gt; entries of isapiFilters.</summary>
    public sealed class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        internal ConfigurationElementCollection(Func<bool, XElement> resolve)
            : base(resolve, null)
        {
        }

        internal override ConfigurationElement Wrap(XElement element) => new ConfigurationElement(element);
    }

    /// <summary>A section such as system.webServer/isapiFilters, at the top level or inside a &lt;location&gt;.</summary>
    public sealed class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(Func<bool, XElement> resolve)
            : base(resolve)
        {
        }

        /// <summary>The section's own entries (those written at this level only).</summary>
        public ConfigurationElementCollection GetCollection() => new ConfigurationElementCollection(Resolve);
    }

    /// <summary>The applicationHost.config file that a ServerManager loaded.</summary>
    public sealed class Configuration
    {
        private readonly XDocument document;

        internal Configuration(XDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// The section at sectionPath ("system.webServer/isapiFilters") under
        /// &lt;location path="locationPath"&gt; (a site's name), or at the top level when locationPath
        /// is null or empty. A missing &lt;location&gt; or section is created when it is written to.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            Func<bool, XElement> resolve = create => Location(locationPath, create);
            foreach (var name in sectionPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                resolve = ConfigurationElement.Child(resolve, name);
            return new ConfigurationSection(resolve);
        }

        private XElement Location(string locationPath, bool create)
        {
            var root = document.Root;
            var path = (locationPath ?? "").Trim('/');
            if (path.Length == 0)
                return root;
            // IIS compares location paths without regard to case.
            var location = root.Elements("location").FirstOrDefault(x =>
                string.Equals(((string)x.Attribute("path") ?? "").Trim('/'), path, StringComparison.OrdinalIgnoreCase));
            if (location == null && create)
            {
                location = new XElement("location", new XAttribute("path", path));
                root.Add(location);
            }
            return location;
        }
    }
}
