/*
 * Exception carrying the location of an external WSDL or schema file that failed to load, with the
 * underlying error kept as inner exception so the UI can name the file.
 */
using System;

namespace SoapClientGenerator.Tools.WsdlRetriever
{
    [Serializable]
    public class LoadExternalFileException : Exception
    {
        public LoadExternalFileException(string message, string filename)
            : base(message)
        {
            this.Filename = filename;
        }

        public LoadExternalFileException(string message, Exception innerException, string filename)
            : base(message, innerException)
        {
            this.Filename = filename;
        }

        public string Filename { get; set; }
    }
}
