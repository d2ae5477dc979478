// Stand-in for Internet Explorer's WebBrowser control, which Mono does not have off Windows (its
// Document stays null, it never raises DocumentTitleChanged and its InvokeMember does not reach the
// element). It holds only the members that src/DescargaXML.cs calls: pages load through WebRequest
// and are parsed as XHTML with System.Xml; forms, radios, selects, links and file inputs act on
// "click" as the portal's pages need. Compiled into the library only off Windows.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace System.Windows.Forms
{
    public class WebBrowser : Control
    {
        // One store for every browser, as in Internet Explorer, written to the file that the
        // wininet stand-in (stubs/wininet.c) reads.
        private static readonly CookieContainer cookies = new CookieContainer();
        private static readonly HashSet<string> sitios = new HashSet<string>();
        private static readonly string archivoCookies = Path.Combine(Path.GetTempPath(), "wininet-cookies.txt");
        private Uri url;

        /// <summary>
        /// With PORTAL_SAT set (for example http://127.0.0.1:8085), both portal hosts are sent
        /// there with their path and query, for this browser and for the library's WebClient.
        /// </summary>
        static WebBrowser()
        {
            string portal = Environment.GetEnvironmentVariable("PORTAL_SAT");
            if (!string.IsNullOrEmpty(portal))
            {
                WebRequest.RegisterPrefix("https://portalcfdi.facturaelectronica.sat.gob.mx/", new Redireccion(portal));
                WebRequest.RegisterPrefix("https://cfdiau.sat.gob.mx/", new Redireccion(portal));
            }
        }

        public WebBrowser()
        {
            // The page events are posted through this control's window.
            CreateHandle();
            // Mono's X11 event queue grows by copying its ring without unrolling it, which reorders
            // the keys that SendKeys queues at once when a long path makes it grow. Queuing no-ops
            // now, while nothing waits, grows it before any key comes.
            for (int i = 0; i < 500; i++)
                BeginInvoke((MethodInvoker)delegate { });
        }

        public bool ScriptErrorsSuppressed { get; set; }

        public HtmlDocument Document { get; private set; }

        public event WebBrowserDocumentCompletedEventHandler DocumentCompleted;

        public event EventHandler DocumentTitleChanged;

        /// <summary>The logical address of the page, whatever server answered it.</summary>
        public Uri Url
        {
            get { return url; }
            set { Navegar(value, null); }
        }

        /// <summary>
        /// Loads the address, or posts the form data to it, following redirects, away from the
        /// message loop; the page and its events then come through the loop, as a real load's do.
        /// </summary>
        internal void Navegar(Uri destino, string datos)
        {
            Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string html;
                try
                {
                    html = Cargar(ref destino, datos);
                }
                catch (WebException ex)
                {
                    // As Internet Explorer shows its own page when a load fails.
                    html = "<html><head><title>Error</title></head><body>" + Security.SecurityElement.Escape(ex.Message) + "</body></html>";
                }
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(html);
                BeginInvoke((MethodInvoker)delegate
                {
                    url = destino;
                    Document = new HtmlDocument(this, xml);
                    DocumentCompleted?.Invoke(this, new WebBrowserDocumentCompletedEventArgs(destino));
                    DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
                });
            });
        }

        private static string Cargar(ref Uri destino, string datos)
        {
            while (true)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(destino);
                request.AllowAutoRedirect = false;
                request.Headers[HttpRequestHeader.Cookie] = cookies.GetCookieHeader(destino);
                if (datos != null)
                {
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    byte[] cuerpo = Encoding.UTF8.GetBytes(datos);
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(cuerpo, 0, cuerpo.Length);
                }
                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    response = (HttpWebResponse)ex.Response;
                }
                using (response)
                {
                    GuardarCookies(destino, response.Headers["Set-Cookie"]);
                    string siguiente = response.Headers["Location"];
                    if (siguiente == null)
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                            return reader.ReadToEnd();
                    }
                    destino = new Uri(destino, siguiente);
                    datos = null;
                }
            }
        }

        private static void GuardarCookies(Uri destino, string setCookie)
        {
            if (setCookie == null)
                return;
            // Loads run on pool threads.
            lock (sitios)
            {
                cookies.SetCookies(destino, setCookie);
                sitios.Add(destino.GetLeftPart(UriPartial.Authority) + "/");
                // One line a site: its address, a tab, and its cookies as a Cookie header sends them.
                File.WriteAllLines(archivoCookies, sitios.Select(s => s + "\t" + cookies.GetCookieHeader(new Uri(s))));
            }
        }

        private class Redireccion : IWebRequestCreate
        {
            private readonly string portal;

            public Redireccion(string portal)
            {
                this.portal = portal.TrimEnd('/');
            }

            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateHttp(portal + uri.PathAndQuery);
            }
        }
    }

    public class HtmlDocument
    {
        internal readonly WebBrowser browser;
        private readonly XmlDocument xml;

        internal HtmlDocument(WebBrowser browser, XmlDocument xml)
        {
            this.browser = browser;
            this.xml = xml;
        }

        public HtmlElementCollection All
        {
            get { return new HtmlElementCollection(this, xml.GetElementsByTagName("*")); }
        }

        public HtmlElement GetElementById(string id)
        {
            return All.Cast<HtmlElement>().FirstOrDefault(e => e.GetAttribute("id") == id);
        }
    }

    public class HtmlElementCollection : IEnumerable
    {
        private readonly List<HtmlElement> elementos;

        internal HtmlElementCollection(HtmlDocument document, IEnumerable nodos)
        {
            elementos = nodos.OfType<XmlElement>().Select(x => new HtmlElement(document, x)).ToList();
        }

        public int Count
        {
            get { return elementos.Count; }
        }

        public HtmlElement this[int index]
        {
            get { return elementos[index]; }
        }

        /// <summary>The first element with that id or name, as Internet Explorer's collections find it.</summary>
        public HtmlElement this[string nombre]
        {
            get { return elementos.FirstOrDefault(e => e.GetAttribute("id") == nombre || e.Name == nombre); }
        }

        public IEnumerator GetEnumerator()
        {
            return elementos.GetEnumerator();
        }
    }

    public class HtmlElement
    {
        private readonly HtmlDocument document;
        private readonly XmlElement xml;

        internal HtmlElement(HtmlDocument document, XmlElement xml)
        {
            this.document = document;
            this.xml = xml;
        }

        public HtmlElementCollection Children
        {
            get { return new HtmlElementCollection(document, xml.ChildNodes); }
        }

        public HtmlElement FirstChild
        {
            get { return Children.Count > 0 ? Children[0] : null; }
        }

        public string Name
        {
            get { return GetAttribute("name"); }
        }

        public string InnerHtml
        {
            get { return xml.InnerXml; }
        }

        public string InnerText
        {
            get { return xml.InnerText; }
            set { xml.InnerText = value; }
        }

        public string OuterHtml
        {
            get { return xml.OuterXml; }
        }

        public string GetAttribute(string nombre)
        {
            return xml.GetAttribute(nombre);
        }

        public void SetAttribute(string nombre, string valor)
        {
            xml.SetAttribute(nombre, valor);
        }

        /// <summary>Only "click": a link follows its href, a radio is checked and its group
        /// cleared, a file input takes the path chosen in a file chooser, and a submit button posts
        /// its form.</summary>
        public object InvokeMember(string metodo)
        {
            WebBrowser browser = document.browser;
            string tipo = GetAttribute("type");
            if (xml.LocalName == "a")
            {
                browser.Navegar(new Uri(browser.Url, GetAttribute("href")), null);
            }
            else if (tipo == "radio")
            {
                foreach (HtmlElement radio in document.All)
                {
                    if (radio.GetAttribute("type") == "radio" && radio.Name == Name)
                        radio.xml.RemoveAttribute("checked");
                }
                SetAttribute("checked", "checked");
            }
            else if (tipo == "file")
            {
                string ruta = ElegirArchivo();
                if (ruta != null)
                    SetAttribute("value", ruta);
            }
            else if (tipo == "submit")
            {
                XmlElement form = (XmlElement)xml.SelectSingleNode("ancestor::*[local-name()='form']");
                List<string> datos = new List<string>();
                foreach (HtmlElement campo in new HtmlElementCollection(document, form.GetElementsByTagName("*")))
                {
                    string valor = campo.ValorEnviado(this);
                    if (!string.IsNullOrEmpty(campo.Name) && valor != null)
                        datos.Add(Uri.EscapeDataString(campo.Name) + "=" + Uri.EscapeDataString(valor));
                }
                browser.Navegar(new Uri(browser.Url, form.GetAttribute("action")), string.Join("&", datos));
            }
            return null;
        }

        /// <summary>What the form posts for this element when boton submits it, or null.</summary>
        private string ValorEnviado(HtmlElement boton)
        {
            string tipo = GetAttribute("type");
            switch (xml.LocalName)
            {
                case "textarea":
                    return InnerText;
                case "select":
                    string indice = GetAttribute("selectedindex");
                    XmlElement opcion = (XmlElement)xml.SelectNodes("*[local-name()='option']")[indice == "" ? 0 : int.Parse(indice)];
                    return opcion == null ? null : opcion.HasAttribute("value") ? opcion.GetAttribute("value") : opcion.InnerText;
                case "input":
                    if (tipo == "submit")
                        return xml == boton.xml ? GetAttribute("value") : null;
                    if (tipo == "radio" || tipo == "checkbox")
                        return xml.HasAttribute("checked") ? GetAttribute("value") : null;
                    return GetAttribute("value");
            }
            return null;
        }

        /// <summary>
        /// A file chooser with one path box. SendKeys under Mono delivers the Enter's key press
        /// before the characters typed just ahead of it, and their text only after; the path is
        /// therefore taken on the Enter character, which comes last, as Windows' dialog takes it.
        /// </summary>
        private static string ElegirArchivo()
        {
            using (Form chooser = new Form { Text = "Elegir archivo" })
            {
                TextBox ruta = new TextBox { Dock = DockStyle.Top };
                ruta.KeyPress += (s, e) =>
                {
                    if (e.KeyChar == '\r')
                        chooser.DialogResult = DialogResult.OK;
                };
                chooser.Controls.Add(ruta);
                return chooser.ShowDialog() == DialogResult.OK ? ruta.Text : null;
            }
        }
    }
}
