using System;
using System.IO;
using System.Linq;
using System.Threading;
using DescargaSatFiel;

namespace Ejemplo
{
    /// <summary>
    /// The host's part: passes SolicitarDescarga's arguments from the command line, as
    /// name=value (the dll user and password included), prints the result and shows the captcha
    /// to the person at the console.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var a = args.Select(x => x.Split(new[] { '=' }, 2)).ToDictionary(x => x[0], x => x[1]);
            Func<string, string> texto = nombre => a.ContainsKey(nombre) ? a[nombre] : "";
            Func<string, int> numero = nombre => a.ContainsKey(nombre) ? int.Parse(a[nombre]) : 0;
            string nombreArchivo = a.ContainsKey("nombreArchivo") ? a["nombreArchivo"] : "captcha";
            string carpeta = texto("rutaGuardarArchivos");
            string respuesta = AppDomain.CurrentDomain.BaseDirectory + nombreArchivo + ".txt";
            File.Delete(respuesta);
            // An image left by an earlier run would be shown instead of this run's.
            string imagen = Path.Combine(carpeta, "bajoImagen.txt");
            if (carpeta != "" && File.Exists(imagen))
                File.Delete(imagen);

            // The library waits for the captcha's answer in <nombreArchivo>.txt beside this program.
            new Thread(() =>
            {
                while (!File.Exists(imagen))
                    Thread.Sleep(500);
                Thread.Sleep(500);
                File.WriteAllBytes(Path.Combine(carpeta, "captcha.jpg"), Convert.FromBase64String(File.ReadAllText(imagen)));
                Console.Write("Captcha (imagen en " + Path.Combine(carpeta, "captcha.jpg") + "): ");
                File.WriteAllText(respuesta, Console.ReadLine());
            }) { IsBackground = true }.Start();

            string resultado = new DescargaXML().SolicitarDescarga(texto("fechaInicio"), texto("fechaFin"), texto("rutaCer"), texto("rutaKey"),
                texto("contrasenaKey"), numero("tipoConsulta"), texto("rfcEmisor"), carpeta, texto("usuario"), texto("pass"), nombreArchivo,
                numero("tipoComprobante"), texto("masDe500") == "true", texto("tipoNomina"), texto("uuid"), numero("estadoVigenteCancelado"),
                texto("horaInicio"), texto("horaFin"), null, texto("descargarConCaptcha") == "true", texto("rfc"), texto("ciec"));
            Console.WriteLine("Resultado: \"" + resultado + "\"" + (resultado == "" ? " (descarga terminada)" : ""));
            return resultado == "" ? 0 : 1;
        }
    }
}
