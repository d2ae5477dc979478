// Stand-in for the tax portal (its CIEC and e.firma logins and the CFDI query and download pages),
// a server that can't be had here. It serves, on 127.0.0.1, XHTML pages with the ids that
// src/DescargaXML.cs looks up, and answers from a folder of CFDI XML files.
// Usage: mono PortalSat.exe <port> <data folder>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Web;
using System.Xml;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PortalSat
{
    internal class Cfdi
    {
        public string Uuid, Emisor, Receptor, Tipo, Nomina, Total, Ruta;
        public DateTime Fecha;
        public bool Cancelado;
    }

    internal static class Program
    {
        private const string Portal = "https://portalcfdi.facturaelectronica.sat.gob.mx/";
        private const string LoginCiec = "https://cfdiau.sat.gob.mx/nidp/app/login?id=SATUPCFDiCon";
        private static readonly Random azar = new Random();
        private static readonly Dictionary<string, string> captchas = new Dictionary<string, string>();
        // Session id to the RFC that logged in.
        private static readonly Dictionary<string, string> sesiones = new Dictionary<string, string>();
        private static string datos;

        private static void Main(string[] args)
        {
            datos = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Portal SAT (stand-in) en http://127.0.0.1:" + args[0] + "/ con datos de " + datos);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Atender(ctx);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    Responder(ctx, 500, "text/plain", ex.Message);
                }
            }
        }

        private static void Atender(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string ruta = req.Url.AbsolutePath;
            NameValueCollection form = new NameValueCollection();
            if (req.HttpMethod == "POST")
                using (StreamReader reader = new StreamReader(req.InputStream, Encoding.UTF8))
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());

            if (ruta == "/nidp/app/login" && req.QueryString["id"] == "SATx509Custom")
            {
                AccesoFiel(ctx, form);
                return;
            }
            if (ruta == "/nidp/app/login")
            {
                AccesoCiec(ctx, form);
                return;
            }
            if (ruta == "/Sesion.aspx")
            {
                // The login server hands the new session to the portal, which keeps it in a cookie.
                ctx.Response.AppendHeader("Set-Cookie", "SesionSat=" + req.QueryString["id"] + "; path=/; HttpOnly");
                Redirigir(ctx, Portal);
                return;
            }
            Cookie cookie = req.Cookies["SesionSat"];
            string rfc;
            if (cookie == null || !sesiones.TryGetValue(cookie.Value, out rfc))
            {
                if (ruta == "/RecuperaCfdi.aspx")
                    Responder(ctx, 403, "text/plain", "Sin sesión");
                else
                    Redirigir(ctx, LoginCiec);
                return;
            }
            switch (ruta)
            {
                case "/":
                    Responder(ctx, 200, "text/html", Pagina("Inicio", "<a id=\"anchorClose\" href=\"logout.aspx\">Salir</a><p>Bienvenido " + rfc + "</p>"));
                    break;
                case "/ConsultaEmisor.aspx":
                case "/ConsultaReceptor.aspx":
                    Responder(ctx, 200, "text/html", Consulta(ruta == "/ConsultaEmisor.aspx", rfc, form));
                    break;
                case "/RecuperaCfdi.aspx":
                    Cfdi cfdi = Cfdis().FirstOrDefault(c => c.Uuid == req.QueryString["Datos"] && (c.Emisor == rfc || c.Receptor == rfc));
                    if (cfdi == null)
                        Responder(ctx, 404, "text/plain", "No existe");
                    else
                        Responder(ctx, 200, "text/xml", File.ReadAllText(cfdi.Ruta));
                    break;
                case "/logout.aspx":
                    sesiones.Remove(cookie.Value);
                    ctx.Response.AppendHeader("Set-Cookie", "SesionSat=; path=/; expires=Thu, 01-Jan-1970 00:00:00 GMT");
                    Responder(ctx, 200, "text/html", Pagina("Salir", "<p>Sesión cerrada</p>"));
                    break;
                default:
                    Responder(ctx, 404, "text/html", Pagina("No encontrada", "<p>" + ruta + "</p>"));
                    break;
            }
        }

        /// <summary>RFC and CIEC with a captcha. Pairs come from usuarios.txt ("RFC CIEC" a line).</summary>
        private static void AccesoCiec(HttpListenerContext ctx, NameValueCollection form)
        {
            string error = "";
            if (form["rfc"] != null)
            {
                string esperado;
                bool captchaBien = captchas.TryGetValue(form["captchaId"] ?? "", out esperado) && esperado == (form["userCaptcha"] ?? "").ToUpper();
                captchas.Remove(form["captchaId"] ?? "");
                if (!captchaBien)
                    error = "El texto de la imagen no coincide, intente de nuevo.";
                else if (!File.ReadAllLines(Path.Combine(datos, "usuarios.txt")).Contains(form["rfc"] + " " + form["password"]))
                    error = "El RFC o contraseña son incorrectos. Verifique su información e inténtelo de nuevo.";
                else
                {
                    IniciarSesion(ctx, form["rfc"]);
                    return;
                }
            }
            string id = Guid.NewGuid().ToString("N");
            captchas[id] = new string(Enumerable.Range(0, 6).Select(i => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[azar.Next(32)]).ToArray());
            // For the person at the keyboard, who reads it here instead of in the image.
            Console.WriteLine("Captcha: " + captchas[id]);
            Responder(ctx, 200, "text/html", Pagina("Acceso por contraseña",
                "<form method=\"post\" action=\"login?id=SATUPCFDiCon\"><input type=\"hidden\" name=\"captchaId\" value=\"" + id + "\"/>" +
                "RFC <input id=\"rfc\" name=\"rfc\" type=\"text\"/> Contraseña <input id=\"password\" name=\"password\" type=\"password\"/>" +
                "<div id=\"divCaptcha\"><img src=\"data:image/jpeg;base64," + Captcha(captchas[id]) + "\"/></div>" +
                "<input id=\"userCaptcha\" name=\"userCaptcha\" type=\"text\"/><div id=\"divMsgError\">" + error + "</div>" +
                "<input id=\"submit\" name=\"submit\" type=\"submit\" value=\"Enviar\"/></form>"));
        }

        private static string Captcha(string texto)
        {
            using (Bitmap imagen = new Bitmap(180, 50))
            using (Graphics g = Graphics.FromImage(imagen))
            using (Font letra = new Font(FontFamily.GenericSansSerif, 22, FontStyle.Bold))
            using (MemoryStream jpeg = new MemoryStream())
            {
                g.Clear(Color.White);
                for (int i = 0; i < 8; i++)
                    g.DrawLine(Pens.Gray, azar.Next(180), azar.Next(50), azar.Next(180), azar.Next(50));
                g.DrawString(texto, letra, Brushes.DarkBlue, 10, 8);
                imagen.Save(jpeg, ImageFormat.Jpeg);
                return Convert.ToBase64String(jpeg.ToArray());
            }
        }

        /// <summary>
        /// Certificate and encrypted PKCS#8 key, given as paths on this machine, and the key's
        /// password. The key must open with the password and match the certificate, whose
        /// x500UniqueIdentifier ("RFC / CURP") names the RFC.
        /// </summary>
        private static void AccesoFiel(HttpListenerContext ctx, NameValueCollection form)
        {
            string error = null;
            if (form["fileCertificate"] != null)
            {
                try
                {
                    X509Certificate certificado = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(form["fileCertificate"]));
                    RsaKeyParameters clave = (RsaKeyParameters)PrivateKeyFactory.DecryptKey(form["privateKeyPassword"].ToCharArray(), File.ReadAllBytes(form["filePrivateKey"]));
                    if (!((RsaKeyParameters)certificado.GetPublicKey()).Modulus.Equals(clave.Modulus))
                        error = "El certificado no corresponde con la clave privada.";
                    else
                    {
                        IniciarSesion(ctx, certificado.SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.UniqueIdentifier)[0].Split('/')[0].Trim());
                        return;
                    }
                }
                catch (Exception)
                {
                    error = "No se pudo abrir la clave privada con la contraseña, o el certificado no es válido.";
                }
            }
            Responder(ctx, 200, "text/html", Pagina("Acceso con e.firma",
                "<form method=\"post\" action=\"login?id=SATx509Custom\">" +
                "<input id=\"fileCertificate\" name=\"fileCertificate\" type=\"file\"/><input id=\"filePrivateKey\" name=\"filePrivateKey\" type=\"file\"/>" +
                "<input id=\"privateKeyPassword\" name=\"privateKeyPassword\" type=\"password\"/>" +
                "<div id=\"diverror\"><span style=\"display: " + (error == null ? "none\">" : "block\">" + error) + "</span></div>" +
                "<input id=\"submit\" name=\"submit\" type=\"submit\" value=\"Enviar\"/></form>"));
        }

        private static void IniciarSesion(HttpListenerContext ctx, string rfc)
        {
            string id = Guid.NewGuid().ToString("N");
            // A session here lasts until logout or until the process stops; the portal's own
            // sessions expire after a time without use.
            sesiones[id] = rfc;
            Redirigir(ctx, Portal + "Sesion.aspx?id=" + id);
        }

        /// <summary>
        /// The issued (emitidos) or received query page; after a search it keeps the posted filters
        /// and adds the result table. Every list posts the position of its option.
        /// </summary>
        private static string Consulta(bool emitidos, string rfc, NameValueCollection form)
        {
            Func<string, int> indice = id => int.Parse(form[id] ?? "0");
            Func<string, IEnumerable<string>, string> lista = (id, textos) =>
                "<select id=\"" + id + "\" name=\"" + id + "\" selectedindex=\"" + indice(id) + "\">" +
                string.Concat(textos.Select((t, i) => "<option value=\"" + i + "\">" + t + "</option>")) + "</select>";
            Func<string, string> texto = id => "<textarea id=\"" + id + "\" name=\"" + id + "\">" + SecurityElement.Escape(form[id] ?? "") + "</textarea>";
            Func<int, IEnumerable<string>> numeros = n => Enumerable.Range(0, n).Select(i => i.ToString("00"));
            Func<string, string, string> horas = (p, fin) => lista(p + "DdlHora" + fin, numeros(24)) + lista(p + "DdlMinuto" + fin, numeros(60)) + lista(p + "DdlSegundo" + fin, numeros(60));
            Func<string, string, TimeSpan> hora = (p, fin) => new TimeSpan(indice(p + "DdlHora" + fin), indice(p + "DdlMinuto" + fin), indice(p + "DdlSegundo" + fin));
            const string m = "ctl00_MainContent_";
            bool porUuid = form["FiltroBusqueda"] == "RdoFolioFiscal";
            string filtros = emitidos
                ? texto(m + "CldFechaInicial2_Calendario_text") + horas(m + "CldFechaInicial2_", "") + texto(m + "CldFechaFinal2_Calendario_text") + horas(m + "CldFechaFinal2_", "")
                : lista("DdlAnio", Enumerable.Range(2015, 15).Select(a => a.ToString())) + lista(m + "CldFecha_DdlMes", Enumerable.Range(1, 12).Select(i => i.ToString("00"))) +
                  lista(m + "CldFecha_DdlDia", new[] { "Todos" }.Concat(numeros(32).Skip(1))) + horas(m + "CldFecha_", "") + horas(m + "CldFecha_", "Fin");
            string html = "<a id=\"anchorClose\" href=\"logout.aspx\">Salir</a><form method=\"post\" action=\"" + (emitidos ? "ConsultaEmisor.aspx" : "ConsultaReceptor.aspx") + "\">" +
                "<input id=\"" + m + "RdoFechas\" name=\"FiltroBusqueda\" type=\"radio\" value=\"RdoFechas\"" + (porUuid ? "" : " checked=\"checked\"") + "/>" +
                "<input id=\"" + m + "RdoFolioFiscal\" name=\"FiltroBusqueda\" type=\"radio\" value=\"RdoFolioFiscal\"" + (porUuid ? " checked=\"checked\"" : "") + "/>" +
                "<input id=\"" + m + "TxtUUID\" name=\"" + m + "TxtUUID\" type=\"text\" value=\"" + SecurityElement.Escape(form[m + "TxtUUID"] ?? "") + "\"/>" +
                filtros + texto(m + "TxtRfcReceptor") +
                lista("ddlComplementos", Enumerable.Range(0, 40).Select(i => i == 0 ? "Todos" : i == 27 ? "Nómina 1.1" : i == 28 ? "Nómina 1.2" : "Complemento " + i)) +
                "<input id=\"" + m + "BtnBusqueda\" name=\"BtnBusqueda\" type=\"submit\" value=\"Buscar CFDI\"/></form>";
            if (form["BtnBusqueda"] == null)
                return Pagina(emitidos ? "Consultar Facturas Emitidas" : "Consultar Facturas Recibidas", html);

            IEnumerable<Cfdi> cfdis = Cfdis().Where(c => (emitidos ? c.Emisor : c.Receptor) == rfc);
            if (porUuid)
                cfdis = cfdis.Where(c => string.Equals(c.Uuid, form[m + "TxtUUID"], StringComparison.OrdinalIgnoreCase));
            else
            {
                DateTime desde, hasta;
                if (emitidos)
                {
                    desde = DateTime.ParseExact(form[m + "CldFechaInicial2_Calendario_text"], "dd/MM/yyyy", CultureInfo.InvariantCulture) + hora(m + "CldFechaInicial2_", "");
                    hasta = DateTime.ParseExact(form[m + "CldFechaFinal2_Calendario_text"], "dd/MM/yyyy", CultureInfo.InvariantCulture) + hora(m + "CldFechaFinal2_", "");
                }
                else
                {
                    // Day 0 is the whole month.
                    DateTime mes = new DateTime(2015 + indice("DdlAnio"), 1 + indice(m + "CldFecha_DdlMes"), 1);
                    int dia = indice(m + "CldFecha_DdlDia");
                    desde = mes.AddDays(Math.Max(dia - 1, 0)) + hora(m + "CldFecha_", "");
                    hasta = (dia == 0 ? mes.AddMonths(1).AddDays(-1) : mes.AddDays(dia - 1)) + hora(m + "CldFecha_", "Fin");
                }
                string contraparte = form[m + "TxtRfcReceptor"];
                string nomina = indice("ddlComplementos") == 27 ? "1.1" : indice("ddlComplementos") == 28 ? "1.2" : null;
                cfdis = cfdis.Where(c => c.Fecha >= desde && c.Fecha <= hasta
                    && (string.IsNullOrEmpty(contraparte) || (emitidos ? c.Receptor : c.Emisor) == contraparte)
                    && (nomina == null || c.Nomina == nomina));
            }
            // Each row: a cell with div > table > tbody > tr of action cells, then column 1 the
            // UUID, 10 the type and 12 the status.
            string filas = string.Concat(cfdis.OrderBy(c => c.Fecha).Take(500).Select(c =>
                "<tr><td><div><table><tbody><tr><td><span name=\"BtnVerDetalle\">Ver</span></td>" +
                "<td><span name=\"BtnDescarga\" onclick=\"return AccionCfdi('RecuperaCfdi.aspx?Datos=" + c.Uuid + "','Recuperacion');\">Descargar</span></td></tr></tbody></table></div></td>" +
                "<td>" + c.Uuid + "</td><td>" + c.Emisor + "</td><td/><td>" + c.Receptor + "</td><td/><td>" + c.Fecha.ToString("s") + "</td><td>" + c.Fecha.ToString("s") +
                "</td><td/><td>$" + c.Total + "</td><td>" + c.Tipo + "</td><td/><td>" + (c.Cancelado ? "Cancelado" : "Vigente") + "</td></tr>"));
            return Pagina("Resultados de la búsqueda", html + "<table id=\"" + m + "tblResult\"><tbody><tr><th>Acciones</th><th>Folio Fiscal</th><th>RFC Emisor</th>" +
                "<th>Nombre Emisor</th><th>RFC Receptor</th><th>Nombre Receptor</th><th>Fecha de Emisión</th><th>Fecha de Certificación</th><th>PAC</th><th>Total</th>" +
                "<th>Efecto del Comprobante</th><th>Estatus de cancelación</th><th>Estado del Comprobante</th></tr>" + filas + "</tbody></table>");
        }

        private static IEnumerable<Cfdi> Cfdis()
        {
            string[] cancelados = File.ReadAllLines(Path.Combine(datos, "cancelados.txt"));
            foreach (string ruta in Directory.GetFiles(datos, "*.xml"))
            {
                XmlDocument xml = new XmlDocument();
                xml.Load(ruta);
                Func<string, string, string> valor = (nodo, atributo) =>
                    (xml.SelectSingleNode("//*[local-name()='" + nodo + "']/@" + atributo) ?? xml.CreateAttribute("x")).Value;
                string uuid = valor("TimbreFiscalDigital", "UUID");
                yield return new Cfdi
                {
                    Uuid = uuid,
                    Emisor = valor("Emisor", "Rfc"),
                    Receptor = valor("Receptor", "Rfc"),
                    Fecha = DateTime.Parse(valor("Comprobante", "Fecha"), CultureInfo.InvariantCulture),
                    Tipo = new Dictionary<string, string> { { "I", "Ingreso" }, { "E", "Egreso" }, { "T", "Traslado" }, { "N", "Nómina" }, { "P", "Pago" } }[valor("Comprobante", "TipoDeComprobante")],
                    Nomina = valor("Nomina", "Version"),
                    Total = valor("Comprobante", "Total"),
                    Ruta = ruta,
                    Cancelado = cancelados.Contains(uuid),
                };
            }
        }

        private static string Pagina(string titulo, string cuerpo)
        {
            return "<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>" + titulo + "</title></head><body>" + cuerpo + "</body></html>";
        }

        private static void Redirigir(HttpListenerContext ctx, string url)
        {
            ctx.Response.StatusCode = 302;
            ctx.Response.AppendHeader("Location", url);
            ctx.Response.Close();
        }

        private static void Responder(HttpListenerContext ctx, int estado, string tipo, string cuerpo)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(cuerpo);
            ctx.Response.StatusCode = estado;
            ctx.Response.ContentType = tipo + "; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
