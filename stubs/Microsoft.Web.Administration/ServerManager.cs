// Stand-in for IIS's management library Microsoft.Web.Administration (not served on NuGet), used
// off Windows by 002's IsapiController. Only the members that IsapiController calls are here.
// ServerManager loads applicationHost.config, in IIS's own XML format, from the path IIS uses,
// built the way IsapiController builds the folder it watches:
//   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\", "applicationHost.config")
// Under Mono SpecialFolder.System is "", so that is the file applicationHost.config in a folder
// literally named `inetsrv\config\` (backslashes and all) in the working directory.
// CommitChanges writes the whole file back in place. The file looks like this:
//   <configuration>
//     <system.applicationHost>
//       <applicationPools>
//         <add name="Pool1"><processModel idleTimeoutAction="Terminate" /></add>
//       </applicationPools>
//       <sites>
//         <site name="Site1" id="1">
//           <application path="/" applicationPool="Pool1" />
//           <bindings><binding protocol="http" bindingInformation="*:80:www.example.com" /></bindings>
//         </site>
//       </sites>
//     </system.applicationHost>
//     <location path="Site1">
//       <system.webServer><isapiFilters><filter name="F" path="C:\F.dll" preCondition="bitness64" /></isapiFilters></system.webServer>
//     </location>
//   </configuration>
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>The web server's configuration, as read from applicationHost.config when created.</summary>
    public sealed class ServerManager
    {
        private readonly string path;
        private readonly XDocument document;

        public ServerManager()
        {
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"inetsrv\config\", "applicationHost.config");
            if (!File.Exists(path))
                throw new FileNotFoundException("Cannot read configuration file " + Path.GetFullPath(path) + ".", path);
            using (var stream = File.OpenRead(path))
                document = XDocument.Load(stream);
        }

        private XElement ApplicationHost(bool create) =>
            ConfigurationElement.Child(_ => document.Root, "system.applicationHost")(create);

        public SiteCollection Sites =>
            new SiteCollection(ConfigurationElement.Child(ApplicationHost, "sites"));

        public ApplicationPoolCollection ApplicationPools =>
            new ApplicationPoolCollection(ConfigurationElement.Child(ApplicationHost, "applicationPools"));

        public Configuration GetApplicationHostConfiguration() => new Configuration(document);

        /// <summary>Writes the whole configuration back to the file it was read from, in place.</summary>
        public void CommitChanges()
        {
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "    ",
                Encoding = new UTF8Encoding(false),
            };
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var writer = XmlWriter.Create(stream, settings))
                document.Save(writer);
        }
    }

    public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(Func<bool, XElement> resolve) : base(resolve, "site") { }

        internal override Site Wrap(XElement element) => new Site(element);
    }

    /// <summary>A &lt;site name=".." id=".."&gt; element.</summary>
    public sealed class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element) { }

        public long Id =>
            long.TryParse(this["id"] as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;

        public string Name => this["name"] as string;

        public BindingCollection Bindings => new BindingCollection(Child(Resolve, "bindings"));

        /// <summary>The site's &lt;application&gt; elements, the root application ("/") first as IIS writes it.</summary>
        public ApplicationCollection Applications => new ApplicationCollection(Resolve);
    }

    public sealed class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        internal BindingCollection(Func<bool, XElement> resolve) : base(resolve, "binding") { }

        internal override Binding Wrap(XElement element) => new Binding(element);
    }

    /// <summary>A &lt;binding protocol=".." bindingInformation="ip:port:host"/&gt; element.</summary>
    public sealed class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element) { }

        public string Protocol => this["protocol"] as string;

        /// <summary>
        /// The address and port of "ip:port:host"; "*" (or nothing) is all addresses, 0.0.0.0. Null
        /// when the binding information is not of that form (as for net.tcp's "808:*").
        /// </summary>
        public IPEndPoint EndPoint
        {
            get
            {
                Parse(out var endPoint, out _);
                return endPoint;
            }
        }

        /// <summary>The host name of "ip:port:host": empty when the binding answers any host name.</summary>
        public string Host
        {
            get
            {
                Parse(out _, out var host);
                return host;
            }
        }

        private void Parse(out IPEndPoint endPoint, out string host)
        {
            endPoint = null;
            host = "";
            var info = this["bindingInformation"] as string ?? "";
            // The host name has no colon, but an IPv6 address ("[::1]:80:") does: split from the right.
            var hostColon = info.LastIndexOf(':');
            var portColon = hostColon > 0 ? info.LastIndexOf(':', hostColon - 1) : -1;
            if (portColon < 0)
                return;
            var addressText = info.Substring(0, portColon);
            var portText = info.Substring(portColon + 1, hostColon - portColon - 1);
            IPAddress address;
            if (addressText == "*" || addressText.Length == 0)
                address = IPAddress.Any;
            else if (!IPAddress.TryParse(addressText.Trim('[', ']'), out address))
                return;
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                || port > IPEndPoint.MaxPort)
                return;
            endPoint = new IPEndPoint(address, port);
            host = info.Substring(hostColon + 1);
        }
    }

    public sealed class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(Func<bool, XElement> resolve) : base(resolve, "application") { }

        internal override Application Wrap(XElement element) => new Application(element);
    }

    /// <summary>An &lt;application path=".." applicationPool=".."/&gt; element of a site.</summary>
    public sealed class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element) { }

        /// <summary>
        /// The application's applicationPool, else that of the site's &lt;applicationDefaults&gt;, else
        /// that of &lt;sites&gt;' &lt;applicationDefaults&gt; (where IIS's default file names DefaultAppPool).
        /// </summary>
        public string ApplicationPoolName
        {
            get
            {
                var application = Find();
                var site = application.Parent;
                var sites = site?.Parent;
                return (string)application.Attribute("applicationPool")
                    ?? (string)site?.Element("applicationDefaults")?.Attribute("applicationPool")
                    ?? (string)sites?.Element("applicationDefaults")?.Attribute("applicationPool")
                    ?? "";
            }
        }
    }

    public sealed class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(Func<bool, XElement> resolve) : base(resolve, "add") { }

        internal override ApplicationPool Wrap(XElement element) => new ApplicationPool(element);
    }

    /// <summary>An &lt;add name=".."&gt; element of &lt;applicationPools&gt;.</summary>
    public sealed class ApplicationPool : ConfigurationElement
    {
        private readonly XElement element;

        internal ApplicationPool(XElement element) : base(element)
        {
            this.element = element;
        }

        public string Name => this["name"] as string;

        /// <summary>The pool's &lt;processModel&gt; child, created when it is first written.</summary>
        public ApplicationPoolProcessModel ProcessModel =>
            new ApplicationPoolProcessModel(
                Child(Resolve, "processModel"),
                element.Parent?.Element("applicationPoolDefaults")?.Element("processModel"));

        /// <summary>
        /// Does nothing: there is no web server here, so there are no worker processes to restart.
        /// </summary>
        public void Recycle()
        {
        }
    }

    /// <summary>A pool's &lt;processModel&gt; element.</summary>
    public sealed class ApplicationPoolProcessModel : ConfigurationElement
    {
        private readonly XElement defaults;

        internal ApplicationPoolProcessModel(Func<bool, XElement> resolve, XElement defaults) : base(resolve)
        {
            this.defaults = defaults;
        }

        /// <summary>
        /// Read from the pool, else from &lt;applicationPoolDefaults&gt;, else Terminate (IIS's default);
        /// written to the pool.
        /// </summary>
        public IdleTimeoutAction IdleTimeoutAction
        {
            get
            {
                var text = this["idleTimeoutAction"] as string ?? (string)defaults?.Attribute("idleTimeoutAction");
                return Enum.TryParse(text, true, out IdleTimeoutAction action) ? action : IdleTimeoutAction.Terminate;
            }
            set => this["idleTimeoutAction"] = value;
        }
    }

    public enum IdleTimeoutAction
    {
        Terminate = 0,
        Suspend = 1,
    }
}
