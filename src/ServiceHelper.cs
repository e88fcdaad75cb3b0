using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;

namespace CYDERA.Framework.Misc
{
    /// <summary>
    /// HTTP helper of the site adapters: fetches a page and returns its text, or "" on any
    /// failure. Requests go through the runtime's default proxy and certificate checks.
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// Registers the code-page encodings (GB2312) when the library loads, since the adapters
        /// ask for them while building their URLs.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterEncodings()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public static string GetHtml(string url)
        {
            return GetHtml(url, null, null, null, null);
        }

        public static string GetHtml(string url, Encoding encoding)
        {
            return GetHtml(url, null, null, encoding, null);
        }

        /// <summary>
        /// A non-null postData is sent as a form body, which makes the request a POST. With no
        /// encoding the body is decoded with the charset the response declares, else UTF-8.
        /// </summary>
        public static string GetHtml(string url, string postData, CookieContainer cookie, Encoding encoding, string referer)
        {
            try
            {
                HttpClientHandler handler = new HttpClientHandler();
                handler.AutomaticDecompression = DecompressionMethods.All;
                if (cookie != null)
                {
                    handler.CookieContainer = cookie;
                }
                using (HttpClient client = new HttpClient(handler))
                {
                    HttpRequestMessage request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
                    if (!string.IsNullOrEmpty(referer))
                    {
                        request.Headers.Referrer = new Uri(referer);
                    }
                    if (postData != null)
                    {
                        request.Content = new StringContent(postData, Encoding.ASCII, "application/x-www-form-urlencoded");
                    }
                    using (HttpResponseMessage response = client.Send(request))
                    {
                        response.EnsureSuccessStatusCode();
                        byte[] body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        if (encoding == null)
                        {
                            string charset = response.Content.Headers.ContentType?.CharSet;
                            encoding = string.IsNullOrEmpty(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset.Trim('"'));
                        }
                        return encoding.GetString(body);
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static string Post(string url, List<DictionaryEntry> data, Encoding encoding)
        {
            return Post(url, data, encoding, null);
        }

        /// <summary>
        /// Sends the entries as a URL-encoded form body and returns the answer as GetHtml does.
        /// </summary>
        public static string Post(string url, List<DictionaryEntry> data, Encoding encoding, string referer)
        {
            Encoding formEncoding = encoding ?? Encoding.UTF8;
            List<string> pairs = new List<string>();
            foreach (DictionaryEntry entry in data)
            {
                pairs.Add(HttpUtility.UrlEncode(Convert.ToString(entry.Key), formEncoding) + "=" + HttpUtility.UrlEncode(Convert.ToString(entry.Value), formEncoding));
            }
            return GetHtml(url, string.Join("&", pairs), null, encoding, referer);
        }

        /// <summary>
        /// Turns on the .NET Framework's lenient header parsing through its settings field; returns
        /// false where the runtime has no such switch.
        /// </summary>
        public static bool SetAllowUnsafeHeaderParsing20(bool useUnsafe)
        {
            Type settingsType = typeof(WebRequest).Assembly.GetType("System.Net.Configuration.SettingsSectionInternal");
            if (settingsType == null)
            {
                return false;
            }
            object section = settingsType.InvokeMember("Section", BindingFlags.Static | BindingFlags.GetProperty | BindingFlags.NonPublic, null, null, new object[0]);
            FieldInfo field = settingsType.GetField("useUnsafeHeaderParsing", BindingFlags.NonPublic | BindingFlags.Instance);
            if (section == null || field == null)
            {
                return false;
            }
            field.SetValue(section, useUnsafe);
            return true;
        }
    }
}
