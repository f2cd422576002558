// Stand-in for IIS's management library Microsoft.Web.Administration (not served on NuGet), used
// off Windows by 002's IsapiController, with only the members it calls. ServerManager reads
// applicationHost.config, in IIS's own XML format, from the path IsapiController watches:
// Path.Combine(SpecialFolder.System, @"inetsrv\config\"), which under Mono is a folder literally
// named `inetsrv\config\` in the working directory. CommitChanges writes the file back; after it,
// as in IIS, the configuration read through this ServerManager is read-only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager
    {
        private readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\", "applicationHost.config");
        private readonly XDocument document;

        public ServerManager()
        {
            // Opened as a file: a path given to XDocument.Load is taken as a URI, backslashes and all.
            using (var stream = File.OpenRead(path))
                document = XDocument.Load(stream);
        }

        private XElement ApplicationHost => document.Root.Element("system.applicationHost");

        public List<Site> Sites => ApplicationHost.Element("sites").Elements("site").Select(x => new Site(x)).ToList();

        public List<ApplicationPool> ApplicationPools =>
            ApplicationHost.Element("applicationPools").Elements("add").Select(x => new ApplicationPool(x)).ToList();

        public Configuration GetApplicationHostConfiguration() => new Configuration(document);

        public void CommitChanges()
        {
            using (var stream = File.Create(path))
                document.Save(stream);
            document.AddAnnotation(this);
        }
    }

    /// <summary>A &lt;site name=".." id=".."&gt; with its applications and bindings.</summary>
    public sealed class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element) { }

        public long Id => long.Parse((string)this["id"]);

        public string Name => (string)this["name"];

        public List<Binding> Bindings => Element.Element("bindings").Elements("binding").Select(x => new Binding(x)).ToList();

        public List<Application> Applications => Element.Elements("application").Select(x => new Application(x)).ToList();
    }

    /// <summary>A &lt;binding protocol=".." bindingInformation="address:port:host"/&gt;; "*" is any address.</summary>
    public sealed class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element) { }

        private string[] Information => ((string)this["bindingInformation"]).Split(':');

        public string Protocol => (string)this["protocol"];

        public IPEndPoint EndPoint => new IPEndPoint(Information[0] == "*" ? IPAddress.Any : IPAddress.Parse(Information[0]), int.Parse(Information[1]));

        public string Host => Information[2];
    }

    public sealed class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element) { }

        public string ApplicationPoolName => (string)this["applicationPool"];
    }

    /// <summary>An &lt;add name=".."&gt; of &lt;applicationPools&gt;, with its &lt;processModel&gt;.</summary>
    public sealed class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element) { }

        public string Name => (string)this["name"];

        public ApplicationPoolProcessModel ProcessModel
        {
            get
            {
                if (Element.Element("processModel") == null)
                    Element.Add(new XElement("processModel"));
                return new ApplicationPoolProcessModel(Element.Element("processModel"));
            }
        }

        /// <summary>
        /// Does nothing: there is no web server here, so no worker processes to restart.
        /// </summary>
        public void Recycle()
        {
        }
    }

    public sealed class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element) { }

        public IdleTimeoutAction IdleTimeoutAction
        {
            set => this["idleTimeoutAction"] = value;
        }
    }

    public enum IdleTimeoutAction
    {
        Terminate,
        Suspend,
    }
}
