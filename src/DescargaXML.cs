/*
 * Logs into the SAT CFDI portal in a WebBrowser, with certificate and key files or with RFC, CIEC
 * and a captcha answered through files, then searches issued or received invoices and saves each
 * result's XML into a folder. SolicitarDescarga stores its arguments in fields, starts navigation
 * and blocks in a message-pumping loop until termino is set. Page-event handlers form a chain,
 * each detaching itself and attaching the next: SubirCertificados and IniciarBusqueda, or
 * LeerCaptcha and EntrarLogin, reach IrPaginaDescargas. Then RecorrerFechas, ColocarFiltros and
 * BuscoComprobantes cycle over days and hours until Salir. Marker files signal cancelling or
 * dropping the captcha.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DescargaSatFiel
{
    /// <summary>
    /// Keeps every step's state in fields, so one instance runs one download at a time. The
    /// handlers touch the WebBrowser, so they must run on the thread that created it.
    /// </summary>
    public class DescargaXML : IDisposable
    {
        /// <summary>
        /// Raw dd/MM/yyyy text; SolicitarDescarga parses it into _fechaPrincio and _fechaFinal.
        /// </summary>
        private string _fechaInicio;
        private string _fechaFin;
        private string _rutaCer;
        private string _rutaKey;
        private string _contrasenaKey;
        /// <summary>
        /// 1 selects the issued query page and its calendar fields; any other value selects the
        /// received page.
        /// </summary>
        private int _tipoConsulta;
        private string _rfcEmisor;
        private string _rutaGuardarArchivos;
        private string _usuario;
        private string _pass;
        private string _nombreArchivo;
        /// <summary>
        /// 0 keeps every type; 1 to 4 keep only rows whose type column holds ingreso, egreso,
        /// traslado or nómina.
        /// </summary>
        private int _tipoComprobante;
        private bool _masDe500;
        private string _tipoNomina;
        private string _uuid;
        /// <summary>
        /// 1 keeps only rows marked vigente, 2 only cancelado, any other value keeps all rows.
        /// </summary>
        private int _estadoVigenteCancelado;
        private string _horaInicio;
        private string _horaFin;
        private string _rfc;
        private string _ciec;
        /// <summary>
        /// True only while LeerCaptcha waits for an answer; the minute timer counts only then.
        /// </summary>
        private bool _esperandoCaptcha;
        private bool esOtroCaptcha;
        private WebBrowser wbGeneral = null;
        /// <summary>
        /// Exit flag for the blocking loop in SolicitarDescarga; set by Salir, the captcha timeout,
        /// the marker files and login errors.
        /// </summary>
        private bool termino = false;
        /// <summary>
        /// Hour cursor for hour-by-hour searches; BuscoComprobantes advances it after each search
        /// when both hours were given.
        /// </summary>
        private int _horaInicioRecorrido = 0;
        private int _horaFinRecorrido = 0;
        /// <summary>
        /// Returned to the caller when non-empty; a failed download's message also ends up here.
        /// </summary>
        private string errorLogin = "";
        /// <summary>
        /// True while the first search covers the whole range; cleared once that search's results
        /// are handled.
        /// </summary>
        private bool _esPrimerDescarga = false;
        /// <summary>
        /// Day cursor of the search; once it passes _fechaFinal, RecorrerFechas stops the day loop.
        /// </summary>
        private DateTime _fechaPrincio = DateTime.Today;
        private DateTime _fechaFinal = DateTime.Today;
        private bool _descargarConCaptcha = false;
        private int recorridos = 0;
        private bool _descargandoXMLS = false;
        private int contador = 0;
        private int descargas = 0;
        private bool validoCarpeta = false;
        /// <summary>
        /// The typed captcha answer, or _nocaptcha, which ends LeerCaptcha's wait without
        /// submitting anything.
        /// </summary>
        private string captcha;

        /// <summary>
        /// Blocks until termino is set and pumps messages meanwhile. It returns "" on success,
        /// "otroCaptcha" when that file is dropped, the login error text, the message of a failed
        /// download, or the message of any exception thrown during setup.
        /// </summary>
        [STAThread]
        public string SolicitarDescarga(string fechaInicio, string fechaFin, string rutaCer, string rutaKey, string contrasenaKey, 
            int tipoConsulta, string rfcEmisor, string rutaGuardarArchivos, string usuario, string pass, string nombreArchivo, 
            int tipoComprobante, bool masDe500, string tipoNomina, string uuid, int estadoVigenteCancelado, string horaInicio, string horaFin,
            WebBrowser control = null, bool descargarConCaptcha = false, string rfc = "", string ciec = "")
        {
            _fechaInicio = fechaInicio;
            _fechaFin = fechaFin;
            _rutaCer = rutaCer;
            _rutaKey = rutaKey;
            _contrasenaKey = contrasenaKey;
            _tipoConsulta = tipoConsulta;
            _rfcEmisor = rfcEmisor;
            _rutaGuardarArchivos = rutaGuardarArchivos;
            _usuario = usuario;
            _pass = pass;
            _nombreArchivo = nombreArchivo;
            _tipoComprobante = tipoComprobante;
            _masDe500 = masDe500;
            // Under 500 results the first pass takes the whole range at once.
            _esPrimerDescarga = !_masDe500;
            _tipoNomina = tipoNomina;
            _uuid = uuid;
            _estadoVigenteCancelado = estadoVigenteCancelado;
            _horaInicio = horaInicio;
            _horaFin = horaFin;
            _descargarConCaptcha = descargarConCaptcha;
            _rfc = rfc;
            _ciec = ciec;
            // A second call on the same instance starts over.
            termino = false;
            esOtroCaptcha = false;
            errorLogin = "";

            try
            {

                // Dates are dd/MM/yyyy: part 2 is the year, 1 the month, 0 the day; another shape
                // throws, and the catch returns its message.
                _fechaPrincio = new DateTime(int.Parse(_fechaInicio.Split('/')[2]), int.Parse(_fechaInicio.Split('/')[1]), int.Parse(_fechaInicio.Split('/')[0]));
                _fechaFinal = new DateTime(int.Parse(_fechaFin.Split('/')[2]), int.Parse(_fechaFin.Split('/')[1]), int.Parse(_fechaFin.Split('/')[0]));
                
                // With no arguments this appends an empty line; it does not clear the log.
                EscribeLog();
                
                // horaInicio is parsed only when horaFin is present; a non-number in either throws
                // and ends the call.
                if (!string.IsNullOrEmpty(horaFin))
                {
                    _horaFinRecorrido = int.Parse(horaFin);
                    _horaInicioRecorrido = int.Parse(horaInicio);
                }

                // Both checks throw, and the catch returns their message before any browser is
                // created.
                EsUsuarioValido(_usuario, _pass);
                ValidarCarpeta(rutaGuardarArchivos);

                if (control != null)
                    wbGeneral = control;
                else
                    wbGeneral = new System.Windows.Forms.WebBrowser();

                wbGeneral.ScriptErrorsSuppressed = true;
                if (!_descargarConCaptcha)
                {
                    // Certificate login: SubirCertificados runs on every load until the
                    // certificate login page appears.
                    wbGeneral.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(SubirCertificados);
                    wbGeneral.Url = new Uri("https://cfdiau.sat.gob.mx/nidp/app/login?id=SATx509Custom");
                }
                else
                {
                    EscribeLog(false, "Entra a pedir al captcha");
                    wbGeneral.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(LeerCaptcha);
                    // The credentials ride after an ampersand in the address, and only the part
                    // before it is logged, so the CIEC stays out of the log.
                    string post = string.Format("Ecom_Password={0}&Ecom_User_ID={1}", _ciec, _rfc);
                    string url = "https://portalcfdi.facturaelectronica.sat.gob.mx/&" + post;
                    wbGeneral.Url = new Uri(url);
                    EscribeLog(false, "URL login: " + url.Split('&')[0]);
                }
                // Counts whole minutes spent waiting for a captcha answer, summed over the run and
                // never reset; five of them end the run. The WinForms timer ticks only while
                // messages are pumped, which both wait loops do.
                int minutosTranscurridos = 0;
                Timer t = new Timer();
                t.Interval = 60000;
                t.Tick += (s, a) =>
                {
                    if (_esperandoCaptcha)
                        minutosTranscurridos++;

                    if (minutosTranscurridos >= 5)
                    {
                        // Setting captcha also ends LeerCaptcha's wait, which runs nested inside a
                        // DoEvents call while this method's loop is suspended.
                        captcha = "_nocaptcha";
                        termino = true;
                    }
                };
                t.Start();
                // Pumps messages so navigation and every handler run on this thread; the method
                // returns only once a handler, the timer or a marker file sets termino.
                while (!termino)
                {
                    // A cancelarproceso.txt in the save folder is consumed, ends any captcha wait
                    // and clicks the page's close link if present.
                    if (File.Exists(_rutaGuardarArchivos + @"\cancelarproceso.txt"))
                    {
                        File.Delete(_rutaGuardarArchivos + @"\cancelarproceso.txt");
                        captcha = "_nocaptcha";
                        termino = true;
                        HtmlElement anchor = wbGeneral.Document.GetElementById("anchorClose");
                        if (anchor != null)
                            anchor.InvokeMember("click");
                    }
                    // otrocaptcha.txt beside the program is consumed here; LeerCaptcha only reacts
                    // to it and leaves the file for this check.
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"otrocaptcha.txt"))
                    {
                        File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"otrocaptcha.txt");
                        esOtroCaptcha = true;
                        termino = true;
                    }
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(500);
                }
                t.Dispose();
                // A timeout or cancel leaves errorLogin empty and returns empty text, the same as
                // a finished run.
                if (esOtroCaptcha)
                {
                    return "otroCaptcha";
                }
                else if (!string.IsNullOrEmpty(errorLogin))
                {
                    return errorLogin;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return "";
        }

        /// <summary>
        /// With esinicio true the log file is deleted; otherwise texto is appended as one line.
        /// </summary>
        private void EscribeLog(bool esinicio = false, string texto = "")
        {
            // The log sits beside the program, not in the save folder, and is opened and closed
            // for each line.
            string log = AppDomain.CurrentDomain.BaseDirectory + "LOG_descarga.txt";
            if (esinicio == true)
            {
                if (File.Exists(log))
                    File.Delete(log);
            }
            else
            {
                using (StreamWriter file = File.AppendText(log))
                {
                    file.WriteLine(texto);
                }
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        private void ValidarCarpeta(string rutaGuardarArchivos)
        {
            // The flag is set before the checks, so only the first call on an instance validates;
            // later calls skip them, even after one threw.
            if (!validoCarpeta)
            {
                validoCarpeta = true;
                if (string.IsNullOrEmpty(rutaGuardarArchivos))
                    throw new Exception("Debe de indicar un directorio donde se guardarán los XML.");

                string[] valoresDrivesPrimarios = Directory.GetLogicalDrives();
                foreach (string drivePrimario in valoresDrivesPrimarios)
                {
                    // Exact string match against the drive roots: GetLogicalDrives returns roots
                    // such as C:\, so C:\ is rejected while C: passes.
                    if (drivePrimario == rutaGuardarArchivos)
                        throw new Exception("Cambie la ubicación de la descarga, no puede ser una ubicación primaria.");
                }

                if (!Directory.Exists(_rutaGuardarArchivos))
                {
                    Directory.CreateDirectory(_rutaGuardarArchivos);
                }
            }
        }

        /// <summary>
        /// Both expected values are built from the local clock; the user name changes each year and
        /// the password each hour, so a password built before the hour turns fails after it.
        /// </summary>
        private void EsUsuarioValido(string usuario, string pass)
        {
            string usuarioValido = "sc." + DateTime.Today.Year.ToString();
            string passValida = "sc." + DateTime.Now.ToString("yyyyMMddHH");

            if (usuario != usuarioValido)
                throw new Exception("El usuario para la dll es incorrecta.");
            if (passValida != pass)
                throw new Exception("La contraseña para la dll es incorrecta.");
        }

        /// <summary>
        /// Runs on each page load until the login form with an rfc field shows; earlier loads only
        /// log.
        /// </summary>
        private void LeerCaptcha(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            EscribeLog(false, "Esperando pedir captcha");
            if (wbGeneral.Document.GetElementById("rfc") != null)
            {
                EscribeLog(false, "Cargó pantalla con captcha");
                // Detached before the wait loop, so a load delivered by its DoEvents does not
                // re-enter this handler.
                wbGeneral.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(LeerCaptcha);
                wbGeneral.Document.GetElementById("rfc").SetAttribute("value", _rfc);
                wbGeneral.Document.GetElementById("password").SetAttribute("value", _ciec);
                // The first child of divCaptcha is the captcha image; its data URL loses the JPEG
                // prefix, and the remaining base64 text goes to bajoImagen.txt in the save folder.
                HtmlElement captchaImage = wbGeneral.Document.GetElementById("divCaptcha").Children[0];
                string captchaSrc = captchaImage.GetAttribute("src");
                captchaSrc = captchaSrc.Replace("data:image/jpeg;base64,", "");
                File.WriteAllText(_rutaGuardarArchivos + @"\bajoImagen.txt", captchaSrc, System.Text.Encoding.ASCII);
                EscribeLog(false, "Esperando al archivo: " + AppDomain.CurrentDomain.BaseDirectory + _nombreArchivo);
                // The answer file is the given name plus .txt beside the program; the log line
                // above shows the name without .txt.
                string nombreArchivoCaptcha = AppDomain.CurrentDomain.BaseDirectory + _nombreArchivo + ".txt";
                captcha = "";
                _esperandoCaptcha = true;
                // Polls once a second; an empty answer file keeps the wait going, and
                // otrocaptcha.txt or cancelarproceso.txt turn the answer into _nocaptcha.
                while (string.IsNullOrEmpty(captcha))
                {
                    try
                    {
                        if (File.Exists(nombreArchivoCaptcha))
                        {
                            captcha = File.ReadAllText(nombreArchivoCaptcha);
                        }

                        if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"otrocaptcha.txt"))
                        {
                            captcha = "_nocaptcha";
                        }

                        if (File.Exists(_rutaGuardarArchivos + @"\cancelarproceso.txt"))
                        {
                            captcha = "_nocaptcha";
                        }

                    }
                    catch
                    {
                        // A read failure, such as the file still being written, resets the answer
                        // and retries a second later.
                        captcha = "";

                    }
                    System.Threading.Thread.Sleep(1000);
                    // DoEvents keeps the minute timer ticking, so five minutes of waiting end this
                    // loop through captcha.
                    Application.DoEvents();
                }
                _esperandoCaptcha = false;
                // With _nocaptcha nothing is submitted, and the run ends through termino, set by
                // the timer or the loop in SolicitarDescarga.
                if (captcha != "_nocaptcha")
                {
                    EscribeLog(false, "Captcha capturado");
                    // EntrarLogin is attached before the click so the load that answers the submit
                    // reaches it; the answer is upper-cased when entered.
                    wbGeneral.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(EntrarLogin);
                    wbGeneral.Document.GetElementById("userCaptcha").SetAttribute("value", captcha.ToUpper());
                    HtmlElement btn = wbGeneral.Document.GetElementById("submit");
                    btn.InvokeMember("click");
                }
            }
        }

        /// <summary>
        /// Handles the first load after the captcha submit and removes itself at once.
        /// </summary>
        private void EntrarLogin(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            EscribeLog(false, "Ya entró después del login:" + wbGeneral.Url.ToString());
            wbGeneral.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(EntrarLogin);
            // A present rfc field means the login page came back; the error box text picks which
            // message the caller gets.
            if (wbGeneral.Document.GetElementById("rfc") != null)
            {
                EscribeLog(false, "Error, hubo un error al ingresar el captcha: " + wbGeneral.Document.GetElementById("divMsgError").InnerHtml);
                if (wbGeneral.Document.GetElementById("divMsgError").InnerHtml.IndexOf("El RFC o contraseña son incorrectos.") != -1)
                {
                    errorLogin = "El RFC o contraseña son incorrectos. Verifique su información e inténtelo de nuevo.";
                    termino = true;
                }
                else
                {
                    errorLogin = "El captcha proporcionado no es correcto, intente de nuevo";
                    termino = true;
                }
            }
            else
            {
                // Logged in: after a 1 s pause it opens the issued page when _tipoConsulta is 1,
                // otherwise the received page, with IrPaginaDescargas waiting for it.
                Utils.Timer(1, (s4, a4) =>
                {
                    ((Timer)s4).Stop();
                    wbGeneral.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(IrPaginaDescargas);
                    EscribeLog(false, "Ya dirige a la pantalla de búsqueda");
                    wbGeneral.Url = new Uri(_tipoConsulta == 1 ? "https://portalcfdi.facturaelectronica.sat.gob.mx/ConsultaEmisor.aspx" : "https://portalcfdi.facturaelectronica.sat.gob.mx/ConsultaReceptor.aspx");
                });
            }
        }

        /// <summary>
        /// Fills the certificate login form by timers and keystrokes. It acts only on a load whose
        /// address holds the certificate login URL, then detaches so later loads skip it.
        /// </summary>
        private void SubirCertificados(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (wbGeneral.Url.ToString().IndexOf("https://cfdiau.sat.gob.mx/nidp/app/login?id=SATx509Custom") != -1)
            {
                wbGeneral.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(SubirCertificados);
                // Timeline: at 3 s the certificate picker is clicked, at 6 s the .cer path and
                // Enter are typed, at 9 s the key picker is clicked, at 12 s the key path is
                // typed, at 15 s the password set, at 18 s the form submitted, at 21 s the error
                // box checked.
                Utils.Timer(6, (s, a) =>
                {
                    ((Timer)s).Stop();
                    // SendKeys types into whichever window has focus, so the file dialog opened by
                    // the 3 s click must be in front by now.
                    SendKeys.Send(_rutaCer);
                    SendKeys.Send(@"{ENTER}");

                    // This 3 s timer and the next 6 s one start together, so the key picker opens
                    // at 9 s and its path is typed at 12 s.
                    Utils.Timer(3, (s25, a25) =>
                    {
                        ((Timer)s25).Stop();
                        wbGeneral.Document.All["filePrivateKey"].InvokeMember("click");
                    });

                    Utils.Timer(6, (s2, a2) =>
                    {
                        ((Timer)s2).Stop();
                        SendKeys.Send(_rutaKey);
                        SendKeys.Send(@"{ENTER}");

                        Utils.Timer(3, (s5, a5) =>
                        {
                            ((Timer)s5).Stop();
                            wbGeneral.Document.All["privateKeyPassword"].SetAttribute("value", _contrasenaKey);

                            Utils.Timer(3, (s6, a6) =>
                            {
                                ((Timer)s6).Stop();
                                // IniciarBusqueda is attached before the click so the load after
                                // login reaches it.
                                wbGeneral.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(IniciarBusqueda);
                                wbGeneral.Document.GetElementById("submit").InvokeMember("click");
                                // The error box counts as shown when its HTML lacks display: none;
                                // its text then becomes the returned error and the run ends.
                                Utils.Timer(3, (s7, a7) =>
                                {
                                    ((Timer)s7).Stop();
                                    HtmlElement divError = wbGeneral.Document.GetElementById("diverror");
                                    if (divError != null)
                                    {
                                        if (divError.InnerHtml.IndexOf("display: none") == -1)
                                        {
                                            errorLogin = divError.InnerText;
                                            termino = true;
                                        }
                                    }
                                });
                            });
                        });
                    });
                });

                // Runs at 3 s, before the 6 s timer above; the Enter after the click goes to
                // whichever window is focused once the click returns.
                Utils.Timer(3, (s, a) =>
                {
                    ((Timer)s).Stop();
                    wbGeneral.Document.All["fileCertificate"].InvokeMember("click");

                    SendKeys.Send(@"{ENTER}");
                });

            }
        }

        /// <summary>
        /// Removes itself on the first load after the login submit, so later loads start no second
        /// search. It waits 3 s, then attaches IrPaginaDescargas and opens the issued or received
        /// query page, depending on _tipoConsulta.
        /// </summary>
        private void IniciarBusqueda(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            wbGeneral.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(IniciarBusqueda);
            Utils.Timer(3, (s4, a4) =>
            {
                ((Timer)s4).Stop();
                wbGeneral.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(IrPaginaDescargas);

                wbGeneral.Url = new Uri(_tipoConsulta == 1 ? "https://portalcfdi.facturaelectronica.sat.gob.mx/ConsultaEmisor.aspx" : "https://portalcfdi.facturaelectronica.sat.gob.mx/ConsultaReceptor.aspx");
            });
        }

        /// <summary>
        /// Waits through loads until one of the two query pages shows, then detaches and picks date
        /// or folio search.
        /// </summary>
        private void IrPaginaDescargas(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            EscribeLog(false, "Esperando pagina para buscar xmls, url = " + wbGeneral.Url.ToString());

            if (wbGeneral.Url.ToString().IndexOf("https://portalcfdi.facturaelectronica.sat.gob.mx/ConsultaReceptor.aspx") != -1 || wbGeneral.Url.ToString().IndexOf("https://portalcfdi.facturaelectronica.sat.gob.mx/ConsultaEmisor.aspx") != -1)
            {
                ((WebBrowser)sender).DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(IrPaginaDescargas);
                // The date radio's presence marks the form as ready; without it nothing more is
                // scheduled, and only the cancel or otrocaptcha file ends the run.
                HtmlElement rdFechasRadio = wbGeneral.Document.GetElementById("ctl00_MainContent_RdoFechas");
                HtmlElement rdUuidRadio = wbGeneral.Document.GetElementById("ctl00_MainContent_RdoFolioFiscal");
                if (rdFechasRadio != null)
                {
                    EscribeLog(false, "Clic radio de búsquedas");
                    try
                    {
                        // An empty _uuid searches by date; otherwise the folio search is chosen
                        // and the UUID typed into its box.
                        if (string.IsNullOrEmpty(_uuid))
                        {
                            rdFechasRadio.SetAttribute("checked", "checked");
                            rdFechasRadio.InvokeMember("click");
                        }
                        else
                        {
                            rdUuidRadio.SetAttribute("checked", "checked");
                            rdUuidRadio.InvokeMember("click");
                            wbGeneral.Document.GetElementById("ctl00_MainContent_TxtUUID").SetAttribute("value", _uuid);
                        }

                    }
                    catch (Exception)
                    {
                        // Sets termino so the blocking loop returns; the timer below is still
                        // started.
                        termino = true;
                    }

                    Utils.Timer(3, (s3, a3) =>
                    {
                        ((Timer)s3).Stop();
                        RecorrerFechas();
                    });
                }
                else
                {
                    EscribeLog(false, "No existe radio de búsquedas");
                }
            }
        }

        /// <summary>
        /// Writes the progress to fechaDescargando.txt, then searches one day per pass until
        /// _fechaPrincio is past _fechaFinal. After that, when hours were given, it repeats the last
        /// day by hour until _horaInicioRecorrido reaches _horaFinRecorrido.
        /// </summary>
        private void RecorrerFechas()
        {
            // The progress file shows the single day being searched, or the whole range in
            // brackets on a first pass.
            if (!_esPrimerDescarga)
            {
                GrabaFechaDescargando(_fechaPrincio.ToString("dd/MM/yyyy"));
            }
            else
            {
                GrabaFechaDescargando(string.Format(@" [ {0} al {1} ]", _fechaPrincio.ToString("dd/MM/yyyy"), _fechaFinal.ToString("dd/MM/yyyy")));
            }
            if (_fechaPrincio <= _fechaFinal)
            {
                ColocarFiltros();
            }
            else
            {
                if (!string.IsNullOrEmpty(_horaInicio))
                {
                    // The hour cursor advances after every search, day searches included. One day
                    // with hours 8 and 10, no first pass: the day search covers 8 to 9, this
                    // branch then 9 to 10, and at 10 Salir ends. Three days with the same hours
                    // search 8 to 9, 9 to 10 and 10 to 11, then stop.
                    if (_horaInicioRecorrido < _horaFinRecorrido)
                    {
                        // Pins the day back to the last one, since BuscoComprobantes moved the
                        // cursor past the end.
                        _fechaPrincio = _fechaFinal;
                        ColocarFiltros(true);
                    }
                    else
                    {
                        Salir();
                    }
                }
                else
                {
                    Salir();
                }

            }
        }

        /// <summary>
        /// Clicks the page's anchorClose link, then sets termino so SolicitarDescarga returns.
        /// </summary>
        private void Salir()
        {
            HtmlElement atrasButton = wbGeneral.Document.GetElementById("anchorClose");
            atrasButton.InvokeMember("click");
            termino = true;
        }

        /// <summary>
        /// Fills the search form for the current day and hour cursors and submits it.
        /// BuscoComprobantes is attached to the title change first so the result page reaches it.
        /// </summary>
        private void ColocarFiltros(bool colocaSoloHoras = false)
        {
            if (_tipoConsulta == 1)
            {
                // The issued page gets _fechaPrincio as both start and end, so each search covers
                // one day, the first pass included.
                wbGeneral.Document.GetElementById("ctl00_MainContent_CldFechaInicial2_Calendario_text").InnerText = _fechaPrincio.ToString("dd/MM/yyyy");
                wbGeneral.Document.GetElementById("ctl00_MainContent_CldFechaFinal2_Calendario_text").InnerText = _fechaPrincio.ToString("dd/MM/yyyy");
                ColocarHoras();
            }
            else
            {
                // With colocaSoloHoras the date lists keep the previous search's values and only
                // the hours change.
                if (!colocaSoloHoras)
                {
                    // Each list is scanned for the option whose text matches, and its position
                    // becomes selectedindex; with no match the list keeps its value. Month and day
                    // compare as two digits, like 03.
                    int z = 0;
                    foreach (HtmlElement child in wbGeneral.Document.GetElementById("DdlAnio").Children)
                    {
                        if (child.InnerText == _fechaPrincio.Year.ToString())
                        {
                            wbGeneral.Document.GetElementById("DdlAnio").SetAttribute("selectedindex", z.ToString());
                            break;
                        }
                        z++;
                    }

                    z = 0;
                    foreach (HtmlElement child in wbGeneral.Document.GetElementById("ctl00_MainContent_CldFecha_DdlMes").Children)
                    {
                        if (child.InnerText == _fechaPrincio.Month.ToString("00"))
                        {
                            wbGeneral.Document.GetElementById("ctl00_MainContent_CldFecha_DdlMes").SetAttribute("selectedindex", z.ToString());
                            break;
                        }
                        z++;
                    }

                    z = 0;

                    // A first pass leaves the day list untouched and sets only year and month.
                    if (!_esPrimerDescarga)
                    {
                        foreach (HtmlElement child in wbGeneral.Document.GetElementById("ctl00_MainContent_CldFecha_DdlDia").Children)
                        {
                            if (child.InnerText == _fechaPrincio.Day.ToString("00"))
                            {
                                wbGeneral.Document.GetElementById("ctl00_MainContent_CldFecha_DdlDia").SetAttribute("selectedindex", z.ToString());
                                break;
                            }
                            z++;
                        }
                    }
                }

                // _rfcEmisor fills the RFC box of the received query as a filter; the issued query
                // sets no RFC.
                if (!string.IsNullOrEmpty(_rfcEmisor))
                {
                    wbGeneral.Document.GetElementById("ctl00_MainContent_TxtRfcReceptor").InnerText = _rfcEmisor;
                }
                // Payroll versions 1.1 and 1.2 pick fixed positions in the complement list; other
                // values leave it unchanged.
                if (_tipoNomina != "")
                {
                    if (_tipoNomina == "1.1")
                    {
                        wbGeneral.Document.GetElementById("ddlComplementos").SetAttribute("selectedindex", "27");
                    }
                    else if (_tipoNomina == "1.2")
                    {
                        wbGeneral.Document.GetElementById("ddlComplementos").SetAttribute("selectedindex", "28");
                    }
                }
                
                ColocarHoras();
            }
                
            wbGeneral.Update();
            wbGeneral.DocumentTitleChanged += new EventHandler(BuscoComprobantes);
            EscribeLog(false, "Colocando filtros del día: " + _fechaPrincio.ToString("dd/MM/yyyy"));
            wbGeneral.Document.GetElementById("ctl00_MainContent_BtnBusqueda").InvokeMember("click");

        }

        /// <summary>
        /// Overwrites fechaDescargando.txt in the save folder with the progress text; writes
        /// nothing when the folder is missing.
        /// </summary>
        private void GrabaFechaDescargando(string fecha)
        {
            if (Directory.Exists(_rutaGuardarArchivos))
            {
                File.WriteAllText(_rutaGuardarArchivos+@"\fechaDescargando.txt", fecha);
            }
        }

        /// <summary>
        /// Reads the result table after a search, collects rows that pass the filters, downloads
        /// them, then moves the cursors and calls RecorrerFechas for the next search.
        /// </summary>
        private async void BuscoComprobantes(object sender, EventArgs e)
        {
            // Detached first, so later title changes start nothing until ColocarFiltros attaches
            // it again.
            wbGeneral.DocumentTitleChanged -= new EventHandler(BuscoComprobantes);
            IList<Descarga> archivosDescargar = new List<Descarga>();
            // Rows are the children of the table's first child; the first row is the header and is
            // skipped below.
            HtmlElementCollection filasResultado = wbGeneral.Document.GetElementById("ctl00_MainContent_tblResult").Children[0].Children;
            if (filasResultado != null)
            {
                if (filasResultado.Count > 0)
                {
                    int pIniciada = 0;
                    foreach (HtmlElement fila in filasResultado)
                    {
                        if (pIniciada == 0)
                        {
                            pIniciada = 1;
                            continue;
                        }
                        recorridos++;
                        string urlDescarga = "";
                        string uuid = "";
                        // The action cell sits five first-children deep in the row; each of its
                        // children may hold the download button.
                        HtmlElement celdaAcciones = fila.FirstChild.FirstChild.FirstChild.FirstChild.FirstChild;
                        if (celdaAcciones != null)
                        {
                            if (celdaAcciones.Children.Count > 0)
                            {
                                for (int o = 0; o < celdaAcciones.Children.Count; o++)
                                {
                                    if (celdaAcciones.Children[o].FirstChild == null)
                                        continue;

                                    // Only a child whose first element is named BtnDescarga yields
                                    // a link; a continue inside the filters skips just this child.
                                    if (celdaAcciones.Children[o].FirstChild.Name == "BtnDescarga")
                                    {
                                        _descargandoXMLS = true;
                                        contador = 0;
                                        try
                                        {
                                            // Column 12 holds the status; an exception here is
                                            // swallowed, so a row without that column passes this
                                            // filter.
                                            if (_estadoVigenteCancelado == 1)
                                            {
                                                if (fila.Children[12].InnerHtml.ToLower().IndexOf("vigente") == -1)
                                                    continue;
                                            }
                                            if (_estadoVigenteCancelado == 2)
                                            {
                                                if (fila.Children[12].InnerHtml.ToLower().IndexOf("cancelado") == -1)
                                                    continue;

                                            }
                                        }
                                        catch { }

                                        try
                                        {
                                            // Column 10 holds the type, compared lower-cased; an
                                            // exception anywhere in this block drops the row.
                                            if (_tipoComprobante > 0)
                                            {
                                                if (_tipoComprobante == 1)
                                                {
                                                    if (fila.Children[10].InnerHtml.ToLower().IndexOf("ingreso") == -1)
                                                        continue;

                                                }
                                                if (_tipoComprobante == 2)
                                                {
                                                    if (fila.Children[10].InnerHtml.ToLower().IndexOf("egreso") == -1)
                                                        continue;
                                                }
                                                if (_tipoComprobante == 3)
                                                {
                                                    if (fila.Children[10].InnerHtml.ToLower().IndexOf("traslado") == -1)
                                                        continue;
                                                }
                                                if (_tipoComprobante == 4)
                                                {
                                                    if (fila.Children[10].InnerHtml.ToLower().IndexOf("nómina") == -1)
                                                        continue;
                                                }
                                            }

                                            // The link is the button HTML's text from
                                            // RecuperaCfdi.aspx up to the ','Recuperacion marker,
                                            // appended to the portal address.
                                            string cadena = celdaAcciones.Children[o].FirstChild.OuterHtml;
                                            int pos1 = cadena.IndexOf("RecuperaCfdi.aspx");
                                            int pos2 = cadena.IndexOf("','Recuperacion");
                                            urlDescarga = "https://portalcfdi.facturaelectronica.sat.gob.mx/" + cadena.Substring(pos1, pos2 - pos1);
                                            // Column 1 holds the UUID; a UUID already collected is
                                            // not added twice.
                                            uuid = fila.Children[1].InnerText;
                                            
                                            if (archivosDescargar.Where(P => P.Uuid == uuid).Count() == 0)
                                            {
                                                archivosDescargar.Add(new Descarga { UrlDescarga = urlDescarga, Uuid = uuid });
                                            }
                                            
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                    try
                    {
                        // A first pass with fewer than 500 rows downloads everything and jumps
                        // past _fechaFinal. With 500 or more it downloads nothing and keeps the
                        // cursor, so the next pass repeats the range day by day. Later passes
                        // download and move one day on.
                        if (archivosDescargar.Count < 500 && _esPrimerDescarga)
                        {
                            // Task.WhenAll starts every download at once; awaiting it rethrows a
                            // failure into the catch below.
                            await Task.WhenAll(archivosDescargar.Select(doc => DownloadFileAsync(doc)));
                            _fechaPrincio = _fechaFinal.AddDays(1);
                        }
                        else if (!_esPrimerDescarga)
                        {
                            await Task.WhenAll(archivosDescargar.Select(doc => DownloadFileAsync(doc)));
                            _fechaPrincio = _fechaPrincio.AddDays(1);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The run logs out and ends with the failure's message instead of
                        // searching on.
                        errorLogin = ex.Message;
                        Salir();
                        return;
                    }

                    // The hour cursor advances only when both hours were given.
                    if (!string.IsNullOrEmpty(_horaInicio) && !string.IsNullOrEmpty(_horaFin))
                    {
                        _horaInicioRecorrido++;
                    }
                    _esPrimerDescarga = false;
                    RecorrerFechas();
                }
            }
        }

        /// <summary>
        /// Downloads one XML with the browser's cookies for the query page sent as a header.
        /// </summary>
        private async Task DownloadFileAsync(Descarga desc)
        {
            string nombre = "";
            string cookies = FullWebBrowserCookie.GetCookieInternal(new Uri(_tipoConsulta == 1 ? "https://portalcfdi.facturaelectronica.sat.gob.mx/ConsultaEmisor.aspx" : "https://portalcfdi.facturaelectronica.sat.gob.mx/ConsultaReceptor.aspx"), false);

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("Cookie: " + cookies);
                    client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                    if (!Directory.Exists(_rutaGuardarArchivos))
                    {
                        Directory.CreateDirectory(_rutaGuardarArchivos);
                    }

                    // The name is folder\ddMMyyyy_UUID.xml with the day cursor at call time; every
                    // download of a pass starts before the cursor moves, so all share one date. An
                    // existing file is skipped, so a rerun resumes.
                    nombre = string.Format(@"{0}\{2}_{1}.xml", _rutaGuardarArchivos, desc.Uuid, _fechaPrincio.ToString("ddMMyyyy"));
                    if (!File.Exists(nombre))
                    {
                        await client.DownloadFileTaskAsync(new Uri(desc.UrlDescarga), nombre);
                    }
                }

            }
            catch (Exception ex)
            {
                // A failed download can leave a partial file, which a later run would skip.
                if (File.Exists(nombre))
                    File.Delete(nombre);
                throw ex;
            }
        }

        /// <summary>
        /// Sets the time lists of the page chosen by _tipoConsulta, by position.
        /// </summary>
        private void ColocarHoras()
        {
            HtmlElement comboHorasInicio = null;
            HtmlElement comboMinutosInicio = null;
            HtmlElement comboSegundosInicio = null;
            HtmlElement comboHorasFin = null;
            HtmlElement comboMinutosFin = null;
            HtmlElement comboSegundosFin = null;
            if (_tipoConsulta == 1)
            {
                comboHorasInicio = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFechaInicial2_DdlHora");
                comboMinutosInicio = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFechaInicial2_DdlMinuto");
                comboSegundosInicio = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFechaInicial2_DdlSegundo");

                comboHorasFin = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFechaFinal2_DdlHora");
                comboMinutosFin = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFechaFinal2_DdlMinuto");
                comboSegundosFin = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFechaFinal2_DdlSegundo");
            }
            else
            {
                comboHorasInicio = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFecha_DdlHora");
                comboMinutosInicio = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFecha_DdlMinuto");
                comboSegundosInicio = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFecha_DdlSegundo");

                comboHorasFin = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFecha_DdlHoraFin");
                comboMinutosFin = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFecha_DdlMinutoFin");
                comboSegundosFin = wbGeneral.Document.GetElementById("ctl00_MainContent_CldFecha_DdlSegundoFin");
            }

            // No hours given: the whole day, start at positions 0, 0, 0 and end at positions 23,
            // 59, 59.
            if (string.IsNullOrEmpty(_horaInicio) && string.IsNullOrEmpty(_horaFin))
            {
                comboHorasInicio.SetAttribute("selectedindex", "0");
                comboMinutosInicio.SetAttribute("selectedindex", "0");
                comboSegundosInicio.SetAttribute("selectedindex", "0");

                comboHorasFin.SetAttribute("selectedindex", "23");
                comboMinutosFin.SetAttribute("selectedindex", "59");
                comboSegundosFin.SetAttribute("selectedindex", "59");
            }
            else
            {
                // Hours given: from the cursor hour to the next, with end minutes and seconds at
                // 0; cursor 8 gives 8 to 9:00:00. Start minutes and seconds keep their current
                // positions.
                comboHorasInicio.SetAttribute("selectedindex", _horaInicioRecorrido.ToString());
                comboHorasFin.SetAttribute("selectedindex", (_horaInicioRecorrido + 1).ToString());
                comboMinutosFin.SetAttribute("selectedindex", "0");
                comboSegundosFin.SetAttribute("selectedindex", "0");
            }
        }
    }
}
