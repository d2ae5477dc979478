using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace DescargaSatFiel
{
    /// <summary>
    /// Reads the browser's cookies from wininet's store, HttpOnly ones included, which the
    /// browser's Document.Cookie does not show.
    /// </summary>
    internal static class FullWebBrowserCookie
    {
        private const int INTERNET_COOKIE_HTTPONLY = 0x00002000;

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, int flags, IntPtr reserved);

        /// <summary>
        /// Returns the cookies for the address as "a=b; c=d", or null when there are none unless
        /// throwIfNoCookie asks for the error.
        /// </summary>
        public static string GetCookieInternal(Uri uri, bool throwIfNoCookie)
        {
            int size = 0;
            // The first call asks for the size, the second fills a buffer of that size.
            if (InternetGetCookieEx(uri.ToString(), null, null, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
            {
                StringBuilder cookies = new StringBuilder(size);
                if (InternetGetCookieEx(uri.ToString(), null, cookies, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero))
                    return cookies.ToString();
            }
            if (throwIfNoCookie)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return null;
        }
    }
}
