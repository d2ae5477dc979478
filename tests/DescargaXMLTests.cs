/*
 * Tests DescargaXML.SolicitarDescarga from outside: one class checks input rejections that happen
 * before any portal is reached, the rest run full downloads against a local PortalSat process.
 * Portal starts that process once per test class, reads its captcha lines from standard output and
 * exports its address in PORTAL_SAT. Each download is queued to a single static STA thread, while
 * a helper thread waits for the captcha image and the captcha text, then writes the answer file.
 * Results are checked through the returned message and the sorted XML file names in a fresh
 * temporary folder per test.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DescargaSatFiel.Tests
{
    public class RechazosTests
    {
        [Fact]
        public void RechazaAntesDeAbrirElPortal()
        {
            // The accepted user name and password are derived from the clock: the current year,
            // and the current date and hour as yyyyMMddHH, so the fixed older values on the
            // rejection lines below fail.
            string usuario = "sc." + DateTime.Today.Year;
            string pass = "sc." + DateTime.Now.ToString("yyyyMMddHH");
            string carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // Every argument except start date, user, password and folder is fixed, so each
            // assertion below changes exactly one input.
            Func<string, string, string, string, string> solicitar = (fecha, u, p, ruta) => new DescargaXML().SolicitarDescarga(
                fecha, "02/11/2026", "", "", "", 2, "", ruta, u, p, "captcha", 0, true, "", "", 0, "", "", null, true, "AAA010101AAA", "ciec1234");

            // A malformed date makes the call return the standard FormatException message rather
            // than throw.
            Assert.Equal("Input string was not in a correct format.", solicitar("02/11/20x6", usuario, pass, carpeta));
            Assert.Equal("El usuario para la dll es incorrecta.", solicitar("02/11/2026", "sc.1999", pass, carpeta));
            Assert.Equal("La contraseña para la dll es incorrecta.", solicitar("02/11/2026", usuario, "sc.1999010100", carpeta));
            Assert.Equal("Debe de indicar un directorio donde se guardarán los XML.", solicitar("02/11/2026", usuario, pass, ""));
            // A root location counts as a primary location and is refused.
            Assert.Equal("Cambie la ubicación de la descarga, no puede ser una ubicación primaria.", solicitar("02/11/2026", usuario, pass, "/"));
            // None of the rejections create the download folder, so each check happens before
            // anything is written.
            Assert.False(Directory.Exists(carpeta));
        }
    }

    /// <summary>Starts the portal stand-in on a free port and points the browser at it.</summary>
    public class Portal : IDisposable
    {
        /// <summary>
        /// Kept only so Dispose can kill the process.
        /// </summary>
        private readonly Process proceso;
        /// <summary>
        /// Volatile because the output-reading thread writes it while a test's host thread polls
        /// it.
        /// </summary>
        public volatile string UltimoCaptcha;

        public Portal()
        {
            // Port 0 lets the OS choose a free loopback port; the listener is stopped at once so
            // the portal process can bind that number.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            proceso = Process.Start(new ProcessStartInfo("mono", "PortalSat.exe " + puerto + " datos")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            // Any first output line, even a null one at end of stream, is taken as the sign that
            // the portal is up.
            ManualResetEvent listo = new ManualResetEvent(false);
            proceso.OutputDataReceived += (s, e) =>
            {
                listo.Set();
                // Strips the nine-character "Captcha: " prefix, leaving the text the portal
                // expects as the answer.
                if (e.Data != null && e.Data.StartsWith("Captcha: "))
                    UltimoCaptcha = e.Data.Substring(9);
            };
            proceso.BeginOutputReadLine();
            // The wait result is not checked; after 30 s the fixture carries on regardless.
            listo.WaitOne(30000);
            // Set on this process, so every later SolicitarDescarga in the test run sees the
            // portal's address.
            Environment.SetEnvironmentVariable("PORTAL_SAT", "http://127.0.0.1:" + puerto);
        }

        public void Dispose()
        {
            // Runs once, when xUnit disposes the class fixture after the last test in
            // DescargaTests.
            proceso.Kill();
        }
    }

    /// <summary>Each job run end to end through SolicitarDescarga against the portal stand-in.</summary>
    public class DescargaTests : IClassFixture<Portal>
    {
        private const string R1 = "5A1C2E3F-0B1D-4C5E-8F70-000000000001", R2 = "5A1C2E3F-0B1D-4C5E-8F70-000000000002",
            R3 = "5A1C2E3F-0B1D-4C5E-8F70-000000000003", R4 = "5A1C2E3F-0B1D-4C5E-8F70-000000000004";
        // The test host gives this folder without a trailing separator; the library appends its
        // file names to it as it is, and so do these tests.
        private static readonly string app = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Shared across all tests of the class through IClassFixture, so only one portal process
        /// runs.
        /// </summary>
        private readonly Portal portal;
        /// <summary>
        /// xUnit builds a new test instance per test, so every test writes into its own empty
        /// folder.
        /// </summary>
        private readonly string carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        // One UI thread for every run, as a host has: Mono's Windows Forms posts await
        // continuations to the thread that first made a control.
        private static readonly BlockingCollection<Action> trabajosUi = new BlockingCollection<Action>();

        /// <summary>
        /// Starts the single consumer that runs queued jobs in order for the whole test run;
        /// background so it does not keep the process alive.
        /// </summary>
        static DescargaTests()
        {
            Thread ui = new Thread(() =>
            {
                foreach (Action trabajo in trabajosUi.GetConsumingEnumerable())
                    trabajo();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public DescargaTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// Runs one download as a host does, on its UI thread. When the captcha image is
        /// written, alVerCaptcha acts on the answer file; by default it writes the portal's answer.
        /// </summary>
        private string Descargar(string fechaInicio, string fechaFin, int tipoConsulta = 2, bool masDe500 = true, int tipoComprobante = 0,
            string uuid = "", string horaInicio = "", string horaFin = "", bool conCaptcha = true, string ciec = "ciec1234",
            string contrasenaKey = "12345678a", Action<string, string> alVerCaptcha = null, int estadoVigenteCancelado = 0, DescargaXML descarga = null)
        {
            // Fresh per run, so the answer file of one run never matches another run's name.
            string nombreArchivo = Guid.NewGuid().ToString("N");
            string respuesta = app + nombreArchivo + ".txt";
            // Cleared so the host thread waits for a captcha printed during this run, not a
            // previous one.
            portal.UltimoCaptcha = null;
            // Removing the old image file makes the host thread wait for the image written by this
            // run.
            File.Delete(Path.Combine(carpeta, "bajoImagen.txt"));
            Thread host = new Thread(() =>
            {
                // Both the image file and the captcha text must be present before answering; polls
                // every 200 ms.
                while (!File.Exists(Path.Combine(carpeta, "bajoImagen.txt")) || portal.UltimoCaptcha == null)
                    Thread.Sleep(200);
                (alVerCaptcha ?? File.WriteAllText)(respuesta, portal.UltimoCaptcha);
            }) { IsBackground = true };
            // With e.firma no captcha is shown, so the helper thread would only wait forever.
            if (conCaptcha)
                host.Start();

            string resultado = null;
            ManualResetEvent hecho = new ManualResetEvent(false);
            // The call runs on the UI thread; resultado is read only after hecho is set, which the
            // queue order guarantees.
            trabajosUi.Add(() => resultado = (descarga ?? new DescargaXML()).SolicitarDescarga(fechaInicio, fechaFin, Path.Combine(app, "datos", "prueba.cer"), Path.Combine(app, "datos", "prueba.key"),
                contrasenaKey, tipoConsulta, "", carpeta, "sc." + DateTime.Today.Year, "sc." + DateTime.Now.ToString("yyyyMMddHH"), nombreArchivo,
                tipoComprobante, masDe500, "", uuid, estadoVigenteCancelado, horaInicio, horaFin, null, conCaptcha, "AAA010101AAA", ciec));
            if (!conCaptcha)
            {
                // An e.firma refusal leaves the search that it had scheduled for 3 s later; it
                // runs out here, not in the next run.
                trabajosUi.Add(() =>
                {
                    // Fifty passes of 100 ms pump messages for about 5 s, longer than the 3 s
                    // delay of the scheduled search.
                    for (int i = 0; i < 50; i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(100);
                    }
                });
            }
            // Queued last, so it runs only after the download and any message pumping have
            // finished.
            trabajosUi.Add(() => hecho.Set());
            // Fails the test after 3 minutes instead of blocking if the UI thread never reaches
            // this job.
            Assert.True(hecho.WaitOne(TimeSpan.FromMinutes(3)), "SolicitarDescarga did not return");
            // Removes the answer file so it cannot be picked up by a later run.
            File.Delete(respuesta);
            return resultado;
        }

        private string[] Archivos()
        {
            // Only names, sorted, so assertions do not depend on the order the file system returns
            // them in.
            return Directory.GetFiles(carpeta, "*.xml").Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void DescargaRecibidosDiaPorDia()
        {
            // A download that fails is reported, and the next run fetches what it missed.
            string estorbo = Path.Combine(carpeta, "03112026_" + R3 + ".xml");
            // A folder with the same name as one expected XML file blocks writing that file,
            // forcing a failed day.
            Directory.CreateDirectory(estorbo);
            Assert.NotEqual("", Descargar("02/11/2026", "03/11/2026"));
            Directory.Delete(estorbo);
            Assert.Equal("", Descargar("02/11/2026", "03/11/2026"));
            // The second run adds the file that was blocked and keeps those written the first
            // time.
            Assert.Equal(new[] { "02112026_" + R1 + ".xml", "02112026_" + R2 + ".xml", "02112026_" + R4 + ".xml", "03112026_" + R3 + ".xml" }, Archivos());
            Assert.Equal(File.ReadAllText(Path.Combine(app, "datos", R3 + ".xml")), File.ReadAllText(Path.Combine(carpeta, "03112026_" + R3 + ".xml")));
            // The progress file ends on the day after the last day in the range.
            Assert.Equal("04/11/2026", File.ReadAllText(Path.Combine(carpeta, "fechaDescargando.txt")));
        }

        [Fact]
        public void DescargaEmitidos()
        {
            // Query type 1 returns the issued documents, each prefixed by its own day.
            Assert.Equal("", Descargar("04/11/2026", "05/11/2026", tipoConsulta: 1));
            Assert.Equal(new[] { "04112026_7B2D3F40-1C2E-4D6F-9081-000000000001.xml", "05112026_7B2D3F40-1C2E-4D6F-9081-000000000002.xml" }, Archivos());
        }

        [Fact]
        public void EntraConEfirma()
        {
            // Without captcha the run signs in with the certificate and key instead of user and
            // CIEC.
            Assert.Equal("", Descargar("03/11/2026", "03/11/2026", conCaptcha: false));
            Assert.Equal(new[] { "03112026_" + R3 + ".xml" }, Archivos());
        }

        [Fact]
        public void DescargaUnUuid()
        {
            // A UUID narrows the search to that one document.
            Assert.Equal("", Descargar("02/11/2026", "02/11/2026", uuid: R2));
            Assert.Equal(new[] { "02112026_" + R2 + ".xml" }, Archivos());
        }

        [Fact]
        public void RecorreHoraPorHora()
        {
            // 08 to 09 finds R1 and 09 to 10 finds R2; R4, at 15:00, is left out.
            Assert.Equal("", Descargar("02/11/2026", "02/11/2026", horaInicio: "8", horaFin: "10"));
            // Issued on 04/11 from 11 to 14 finds E1 at 11:00; E2, at 13:00 on 05/11, is left out.
            Assert.Equal("", Descargar("04/11/2026", "04/11/2026", tipoConsulta: 1, horaInicio: "11", horaFin: "14"));
            Assert.Equal(new[] { "02112026_" + R1 + ".xml", "02112026_" + R2 + ".xml", "04112026_7B2D3F40-1C2E-4D6F-9081-000000000001.xml" }, Archivos());
        }

        [Fact]
        public void FiltraPorTipoYEstadoDeComprobante()
        {
            // Comprobante type 2 keeps only R2 out of the range.
            Assert.Equal("", Descargar("02/11/2026", "03/11/2026", tipoComprobante: 2));
            Assert.Equal(new[] { "02112026_" + R2 + ".xml" }, Archivos());
            // Filtering by status 2 adds R3; R2 stays from the previous run because the folder is
            // shared within the test.
            Assert.Equal("", Descargar("02/11/2026", "03/11/2026", estadoVigenteCancelado: 2));
            Assert.Equal(new[] { "02112026_" + R2 + ".xml", "03112026_" + R3 + ".xml" }, Archivos());
        }

        [Fact]
        public void PrimeraPasadaTomaTodoElRango()
        {
            // With masDe500 false the whole range is fetched in one pass, so all four files carry
            // the start day's prefix.
            Assert.Equal("", Descargar("02/11/2026", "03/11/2026", masDe500: false));
            Assert.Equal(new[] { "02112026_" + R1 + ".xml", "02112026_" + R2 + ".xml", "02112026_" + R3 + ".xml", "02112026_" + R4 + ".xml" }, Archivos());
        }

        [Fact]
        public void ArchivosDeControlTerminanLaDescarga()
        {
            // Writing the cancel file at the captcha step ends the run with an empty result and no
            // XML.
            string cancelar = Path.Combine(carpeta, "cancelarproceso.txt");
            Assert.Equal("", Descargar("02/11/2026", "03/11/2026", alVerCaptcha: (r, c) => File.WriteAllText(cancelar, "")));
            // The library deletes the cancel file, so it does not stop the next run.
            Assert.False(File.Exists(cancelar));
            Assert.Empty(Archivos());

            // The host asks again on the same instance for another captcha.
            DescargaXML descarga = new DescargaXML();
            // The other-captcha file makes the call return "otroCaptcha"; the file is consumed.
            Assert.Equal("otroCaptcha", Descargar("02/11/2026", "03/11/2026", alVerCaptcha: (r, c) => File.WriteAllText(app + "otrocaptcha.txt", ""), descarga: descarga));
            Assert.False(File.Exists(app + "otrocaptcha.txt"));
            // The same instance then completes a normal download.
            Assert.Equal("", Descargar("03/11/2026", "03/11/2026", descarga: descarga));
            Assert.Equal(new[] { "03112026_" + R3 + ".xml" }, Archivos());
        }

        [Fact]
        public void RechazaElAcceso()
        {
            // A wrong CIEC returns the portal's sign-in error message.
            Assert.Equal("El RFC o contraseña son incorrectos. Verifique su información e inténtelo de nuevo.", Descargar("02/11/2026", "02/11/2026", ciec: "otra"));
            // The answer is written to the answer path r instead of the real captcha, so the
            // portal rejects it.
            Assert.Equal("El captcha proporcionado no es correcto, intente de nuevo", Descargar("02/11/2026", "02/11/2026", alVerCaptcha: (r, c) => File.WriteAllText(r, "000000")));
            // A wrong key password fails while opening the private key, before any sign-in.
            Assert.Equal("No se pudo abrir la clave privada con la contraseña, o el certificado no es válido.", Descargar("02/11/2026", "02/11/2026", conCaptcha: false, contrasenaKey: "otra"));
            // None of the three refused runs leave an XML file.
            Assert.Empty(Archivos());
        }
    }
}
