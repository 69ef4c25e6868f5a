/*
 * Static helpers for the WSDL tool: one makes a name file-safe, one cuts a URL or path down to its
 * directory, and one shows an error message box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;


namespace SoapClientGenerator.Tools.WsdlRetriever
{
    public static class Helper
    {
        public static string GetSafeFilename(string name)
        {
            // Each of '?', '=' and ':' becomes '_', so "svc?wsdl" gives "svc_wsdl".
            return name.Replace("?", "_").Replace("=", "_").Replace(":", "_");
        }


        public static string GetBaseUrl(string url)
        {
            string baseUrl = null;

            url = url.Replace("\\", "/");

            Uri res = new Uri(url, UriKind.RelativeOrAbsolute);
            if (res.IsAbsoluteUri)
            {
                var index = res.AbsoluteUri.LastIndexOf('/');
                baseUrl = res.AbsoluteUri.Remove(index + 1, res.AbsoluteUri.Length - (index + 1));
            }
            else
            {
                baseUrl = Path.GetDirectoryName(url);
            }


            return baseUrl;
        }

        public static void ShowMessage(string message)
        {
            MessageBox.Show(message, "WsdlUtil", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
