/*
 * xUnit tests that drive MainWindow only through its designer-named controls, plus two Helper
 * functions. Each test gets a fresh temporary folder, writes WSDL and XSD files into it or serves
 * them from a local HttpListener, and clicks buttons through ClickAnswering. ClickAnswering closes
 * every message box it sees, returns their texts and hands other modal dialogs to a callback. The
 * produced zip is read back with Ionic.Zip and checked for entry names and rewritten location
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Ionic.Zip;
using SoapClientGenerator.Tools.WsdlRetriever;
using Xunit;

public class MainWindowTests : IDisposable
{
    /// <summary>
    /// xUnit builds one class instance per test, so every test writes into its own random folder,
    /// which Dispose deletes recursively.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetFullPath(Path.GetTempPath()), Path.GetRandomFileName());

    public MainWindowTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    [Fact]
    public void GenerateZip_FromLocalWsdl_SavesEveryReachedFileOnceUnderFlatNames()
    {
        // The graph reaches some files by several paths and has three different files named
        // types.xsd. The expected names show the rules under test. A file is named after the
        // relative location through which it is first reached, with path separators turned into
        // underscores. It keeps that name when reached again: wsdl/common.xsd stays common.xsd
        // from the entry. A counter prefix is added when the flat name is taken, so
        // wsdl/types.xsd, a/types.xsd and the root types.xsd become types.xsd, 1types.xsd and
        // 2types.xsd.
        Write("main.wsdl", Wsdl(
            "<wsdl:import namespace='urn:o' location='wsdl/other.wsdl'/>" +
            "<wsdl:import namespace='urn:t' location='xsd/types.xsd'/>" +
            "<wsdl:types><xs:schema targetNamespace='urn:m'>" +
            "<xs:import namespace='urn:a' schemaLocation='a/a.xsd'/>" +
            "<xs:import namespace='urn:c' schemaLocation='wsdl/common.xsd'/>" +
            "<xs:include schemaLocation='types.xsd'/>" +
            "<xs:import schemaLocation='n/none.xsd'/>" +
            "</xs:schema></wsdl:types>"));
        Write("wsdl/other.wsdl", Wsdl("<wsdl:types><xs:schema targetNamespace='urn:o'>" +
            "<xs:import namespace='urn:c' schemaLocation='common.xsd'/></xs:schema></wsdl:types>"));
        Write("wsdl/common.xsd", Schema("urn:c", "<xs:include schemaLocation='types.xsd'/>"));
        Write("wsdl/types.xsd", Schema("urn:c", ""));
        Write("xsd/types.xsd", Schema("urn:t", ""));
        Write("a/a.xsd", Schema("urn:a", "<xs:include schemaLocation='types.xsd'/>"));
        Write("a/types.xsd", Schema("urn:a", ""));
        Write("types.xsd", Schema("urn:m", ""));
        // A schema with no targetNamespace, imported without a namespace; it must still be
        // followed, along with its own include.
        Write("n/none.xsd", "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:include schemaLocation='n.xsd'/></xs:schema>");
        Write("n/n.xsd", Schema("urn:n", ""));
        string zip = Path.Combine(dir, "out.zip");

        using (var window = NewWindow(Path.Combine(dir, "main.wsdl"), zip))
        {
            // An empty list means no message box was shown, so generation reported no error.
            Assert.Empty(ClickAnswering(window, "btnGenerate", null));
        }

        var files = ReadZip(zip);
        Assert.Equal(new[] { "1types.xsd", "2types.xsd", "Entry.wsdl", "a_a.xsd", "common.xsd", "n.xsd", "n_none.xsd", "types.xsd", "wsdl_other.wsdl", "xsd_types.xsd" },
            files.Keys.OrderBy(name => name, StringComparer.Ordinal));
        // References come back in document order, so this also checks that each location and
        // schemaLocation in the entry file was rewritten to its flat entry name.
        Assert.Equal(new[] { "wsdl_other.wsdl", "xsd_types.xsd", "a_a.xsd", "common.xsd", "2types.xsd", "n_none.xsd" }, References(files["Entry.wsdl"]));
        Assert.Equal(new[] { "common.xsd" }, References(files["wsdl_other.wsdl"]));
        Assert.Equal(new[] { "types.xsd" }, References(files["common.xsd"]));
        Assert.Equal(new[] { "1types.xsd" }, References(files["a_a.xsd"]));
        // Checking each targetNamespace pins which source file ended up under each
        // counter-prefixed name.
        Assert.Equal(new[] { "urn:c", "urn:a", "urn:m", "urn:t" },
            new[] { "types.xsd", "1types.xsd", "2types.xsd", "xsd_types.xsd" }.Select(name => files[name].Root.Attribute("targetNamespace").Value));
    }

    [Fact]
    public void GenerateButton_IsEnabledOnlyWhenAddressAndZipPathHoldText()
    {
        // The button must stay disabled while either field is empty or only whitespace, and must
        // react to each text change.
        using (var window = NewWindow("", "out.zip"))
        {
            Control generate = window.Controls["btnGenerate"];
            Assert.False(generate.Enabled);
            window.Controls["txtWsdlUrl"].Text = "  ";
            Assert.False(generate.Enabled);
            window.Controls["txtWsdlUrl"].Text = "service.wsdl";
            Assert.True(generate.Enabled);
            window.Controls["txtZipFile"].Text = " ";
            Assert.False(generate.Enabled);
            Assert.Contains("Generate ZIP", window.Controls["lblDescription"].Text);
        }
    }

    [Fact]
    public void Browse_PutsTheFileChosenInSaveAsIntoTheZipField()
    {
        string chosen = Path.Combine(dir, "chosen.zip");
        using (var window = NewWindow("", "wsdl.zip"))
        {
            // The Save As dialog is expected to open with the current zip field value as its file
            // name. The callback swaps in the chosen path and presses Save.
            ClickAnswering(window, "btnBrowse", dialog =>
            {
                dialog.Controls.OfType<ComboBox>().First(box => box.Text == "wsdl.zip").Text = chosen;
                dialog.Controls.OfType<Button>().First(button => button.Text == "Save").PerformClick();
            });
            Assert.Equal(chosen, window.Controls["txtZipFile"].Text);
        }
    }

    /// <summary>
    /// Both a malformed entry file and an unreachable schema must end in one message box, with the
    /// schemaLocation quoted as written.
    /// </summary>
    [Theory]
    [InlineData("<wsdl:definitions", "Selected file is not well formated XML")]
    [InlineData("<wsdl:definitions xmlns:wsdl='http://schemas.xmlsoap.org/wsdl/' xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:m'>" +
        "<wsdl:types><xs:schema><xs:import namespace='urn:x' schemaLocation='missing/gone.xsd'/></xs:schema></wsdl:types></wsdl:definitions>",
        "Wsdl contains external file which cannot be loaded. File: missing/gone.xsd.")]
    public void GenerateZip_ShowsTheErrorWritesNoZipAndEnablesTheForm(string entry, string message)
    {
        Write("main.wsdl", entry);
        string zip = Path.Combine(dir, "out.zip");
        using (var window = NewWindow(Path.Combine(dir, "main.wsdl"), zip))
        {
            Assert.Equal(new[] { message }, ClickAnswering(window, "btnGenerate", null));
            Assert.False(File.Exists(zip));
            // After a failure the form must be usable again, so the controls disabled during
            // generation have to be re-enabled.
            Assert.True(window.Controls["btnGenerate"].Enabled && window.Controls["txtWsdlUrl"].Enabled);
        }
    }

    [Fact]
    public void GenerateZip_BehindBasicAuth_AsksForTheLoginOnceAndCancelShowsTheError()
    {
        var listener = new HttpListener();
        string address = "http://127.0.0.1:" + FreePort() + "/";
        listener.Prefixes.Add(address);
        listener.Start();
        // The server runs on a background thread so it cannot keep the test process alive. Serve
        // returns once listener.Close in the finally block makes GetContext throw.
        new Thread(() => Serve(listener)) { IsBackground = true }.Start();
        try
        {
            string zip = Path.Combine(dir, "out.zip");
            int logins = 0;
            using (var window = NewWindow(address + "svc/main.wsdl", zip))
            {
                Assert.Empty(ClickAnswering(window, "btnGenerate", login =>
                {
                    // Post-increment: the first login sees 0 and is filled in. Any further prompt
                    // is cancelled, and the assertion on logins then fails the test.
                    if (logins++ > 0)
                    {
                        login.CancelButton.PerformClick();
                        return;
                    }
                    Assert.IsType<PasswordBox>(login);
                    login.Controls["txtUserName"].Text = "user";
                    login.Controls["txtPassword"].Text = "secret";
                    login.AcceptButton.PerformClick();
                }));
            }
            // Exactly one prompt while two protected files were fetched shows the typed
            // credentials were reused for the schema request.
            Assert.Equal(1, logins);
            Assert.Equal(new[] { "Entry.wsdl", "xsd_s.xsd" }, ReadZip(zip).Keys.OrderBy(name => name, StringComparer.Ordinal));

            File.Delete(zip);
            // A new window prompts again; cancelling must yield a single message mentioning 401
            // and leave no zip behind.
            using (var window = NewWindow(address + "svc/main.wsdl", zip))
            {
                var messages = ClickAnswering(window, "btnGenerate", login => login.CancelButton.PerformClick());
                Assert.Contains("401", Assert.Single(messages));
            }
            Assert.False(File.Exists(zip));
        }
        finally
        {
            listener.Close();
        }
    }

    [Fact]
    public void Helper_MakesSafeFileNamesAndCutsBaseAddresses()
    {
        // In this example '?', '=' and ':' each become '_'. A URL keeps everything up to its last
        // '/', trailing slash included. A backslash path yields its folder without a trailing
        // separator.
        Assert.Equal("service.svc_wsdl_xsd_xsd0", Helper.GetSafeFilename("service.svc?wsdl=xsd:xsd0"));
        Assert.Equal("http://127.0.0.1/svc/", Helper.GetBaseUrl("http://127.0.0.1/svc/main.wsdl?wsdl"));
        Assert.Equal(Path.Combine("dir", "sub"), Helper.GetBaseUrl("dir\\sub\\main.wsdl"));
    }

    private static void Serve(HttpListener listener)
    {
        // The Basic scheme sends "name:password" in Base64, so only this exact header value
        // passes.
        string authorized = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret"));
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            string body = null;
            // Every request without that header, including the client's first unauthenticated try,
            // gets 401 plus a Basic challenge.
            if (context.Request.Headers["Authorization"] != authorized)
            {
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"wsdl\"");
            }
            else if (context.Request.Url.AbsolutePath == "/svc/main.wsdl")
            {
                body = Wsdl("<wsdl:types><xs:schema targetNamespace='urn:m'><xs:import namespace='urn:s' schemaLocation='xsd/s.xsd'/></xs:schema></wsdl:types>");
            }
            else if (context.Request.Url.AbsolutePath == "/svc/xsd/s.xsd")
            {
                body = Schema("urn:s", "");
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            // Replies without a body (401 and 404) are sent with an empty body.
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and released for the
        // HttpListener to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static MainWindow NewWindow(string wsdl, string zip)
    {
        var window = new MainWindow();
        window.Show();
        window.Controls["txtWsdlUrl"].Text = wsdl;
        window.Controls["txtZipFile"].Text = zip;
        return window;
    }

    /// <summary>
    /// Clicks a button while a timer answers each modal dialog that opens: message boxes are
    /// closed and their texts returned, any other dialog goes to answer.
    /// </summary>
    private static List<string> ClickAnswering(Form window, string button, Action<Form> answer)
    {
        var messages = new List<string>();
        var answered = new HashSet<Form>();
        // A Windows Forms timer ticks on the UI thread. It keeps firing while PerformClick is
        // blocked inside a modal dialog's own message loop, which is how dialogs get answered at
        // all.
        using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                // ToList takes a snapshot because closing a dialog changes Application.OpenForms
                // during the loop. HashSet.Add returning false keeps a dialog that is still
                // closing from being answered on a later tick.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal && answered.Add(form)).ToList())
                {
                    FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        messages.Add((string)text.GetValue(dialog));
                        dialog.Close();
                    }
                    else
                    {
                        answer(dialog);
                    }
                }
            };
            // Started before the click, because the click does not return until every dialog it
            // opens has closed; disposing the timer afterwards stops the ticks.
            timer.Start();
            ((Button)window.Controls[button]).PerformClick();
        }
        return messages;
    }

    private void Write(string relativePath, string xml)
    {
        string path = Path.Combine(dir, relativePath);
        // Creates nested folders such as wsdl or a, so relative paths in the fixtures resolve.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, xml);
    }

    private static string Wsdl(string body)
    {
        // Declares the wsdl and xs prefixes, so fixture bodies can use both without declaring
        // them.
        return "<wsdl:definitions xmlns:wsdl='http://schemas.xmlsoap.org/wsdl/' xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='urn:w'>" + body + "</wsdl:definitions>";
    }

    private static string Schema(string targetNamespace, string body)
    {
        return "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' targetNamespace='" + targetNamespace + "'>" + body + "</xs:schema>";
    }

    private static Dictionary<string, XDocument> ReadZip(string zip)
    {
        using (var archive = ZipFile.Read(zip))
        {
            // Entries are parsed while the archive is still open. ToDictionary throws on a
            // duplicate entry name, so a file saved twice would fail the test.
            return archive.Entries.ToDictionary(entry => entry.FileName, entry =>
            {
                using (var stream = entry.OpenReader())
                {
                    return XDocument.Load(stream);
                }
            });
        }
    }

    private static IEnumerable<string> References(XDocument doc)
    {
        // Matches unqualified attribute names in document order, covering wsdl:import location as
        // well as xs:import and xs:include schemaLocation.
        return doc.Descendants().Attributes().Where(a => a.Name == "location" || a.Name == "schemaLocation").Select(a => a.Value);
    }
}
