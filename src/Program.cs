/*
 * Entry point: runs a MainWindow message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace SoapClientGenerator.Tools.WsdlRetriever
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new MainWindow());
        }
    }
}
