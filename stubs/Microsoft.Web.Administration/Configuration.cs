// Stand-in for IIS's management library Microsoft.Web.Administration (not served on NuGet): the
// configuration sections of applicationHost.config, with only the members IsapiController calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>An XML element of applicationHost.config; the indexer reads and writes its attributes.</summary>
    public class ConfigurationElement
    {
        internal readonly XElement Element;

        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        public object this[string attributeName]
        {
            get => (string)Element.Attribute(attributeName);
            set
            {
                CheckWritable();
                Element.SetAttributeValue(attributeName, value.ToString());
            }
        }

        /// <summary>
        /// Throws once the ServerManager that read this element has committed its changes.
        /// </summary>
        internal void CheckWritable()
        {
            if (Element.Document?.Annotation<ServerManager>() != null)
                throw new InvalidOperationException("The configuration is read-only: its ServerManager has committed its changes. Use a new ServerManager.");
        }
    }

    /// <summary>The entries of a section, such as the &lt;filter&gt; elements of isapiFilters.</summary>
    public sealed class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element) : base(element) { }

        public ConfigurationElement CreateElement(string elementTagName) => new ConfigurationElement(new XElement(elementTagName));

        public void Add(ConfigurationElement element)
        {
            CheckWritable();
            Element.Add(element.Element);
        }

        public void Remove(ConfigurationElement element)
        {
            CheckWritable();
            element.Element.Remove();
        }

        public IEnumerator<ConfigurationElement> GetEnumerator() =>
            Element.Elements().Select(x => new ConfigurationElement(x)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element) { }

        public ConfigurationElementCollection GetCollection() => new ConfigurationElementCollection(Element);
    }

    public sealed class Configuration
    {
        private readonly XDocument document;

        internal Configuration(XDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// The section at sectionPath ("system.webServer/isapiFilters") under &lt;location
        /// path="locationPath"&gt;, made where it is missing; it is written only by CommitChanges.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            var element = document.Root.Elements("location").FirstOrDefault(x => (string)x.Attribute("path") == locationPath);
            if (element == null)
                document.Root.Add(element = new XElement("location", new XAttribute("path", locationPath)));
            foreach (var name in sectionPath.Split('/'))
            {
                if (element.Element(name) == null)
                    element.Add(new XElement(name));
                element = element.Element(name);
            }
            return new ConfigurationSection(element);
        }
    }
}
