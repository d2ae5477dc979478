/*
 * Carries one result row's UUID and download link from search to download.
 */
namespace DescargaSatFiel
{
    public class Descarga
    {
        public string FechaCancelacion { get; set; }
        public string Estado { get; set; }
        public string UrlDescarga { get; set; }
        public string Uuid { get; set; }
    }
}
