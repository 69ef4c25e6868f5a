/*
 * Downloads a WSDL document and every WSDL and XML Schema file it imports or includes, rewrites
 * each reference to a flat local file name, and packs all files into one zip. btnGenerate_Click
 * drives a run: it sets BaseAddress, resets the two name maps, loads the entry document through
 * loadExternalUrl and hands it to parse. parse and the two import methods call each other
 * recursively, switching BaseAddress to the file being read so nested relative locations resolve
 * against it. Files are saved to a temporary folder that is zipped and then deleted. A 401
 * response prompts for credentials, which the shared resolver keeps for later requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.IO;
using Ionic.Zip;
using System.Xml;
using System.Net;
using System.Drawing;
using System.Text.RegularExpressions;

namespace SoapClientGenerator.Tools.WsdlRetriever
{
    public class MainWindow : Form
    {
        /// <summary>
        /// Scratch folder for one run, under the system temp path with a random name; every saved
        /// file goes here and it is deleted in the finally block.
        /// </summary>
        private DirectoryInfo temporaryFolder;
        /// <summary>
        /// Maps namespace plus resolved absolute location of each schema import or include to its
        /// local file name; entries are added before the file is parsed, so a cycle of imports
        /// finds its key and stops.
        /// </summary>
        private Dictionary<string, string> importedSchemas;
        /// <summary>
        /// Shared by every load and by resolvePath; credentials set after a 401 stay on it for the
        /// rest of the window's life.
        /// </summary>
        private XmlResolver xmlResolver = new XmlUrlResolver();

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The dialog starts at the current zip path, which changes only when the user confirms.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "Zip file (*.zip)|*.zip";
            dialog.DefaultExt = ".zip";
            dialog.AddExtension = true;
            dialog.FileName = txtZipFile.Text;

            if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            {
                txtZipFile.Text = dialog.FileName;
            }
        }

        private void btnGenerate_Click(object sender, EventArgs e)
        {
            // Each run gets a new random folder, so files from another run cannot end up in this
            // zip.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            temporaryFolder = new DirectoryInfo(path);
            updateGui(false);

            try
            {
                temporaryFolder.Create();

                // BaseAddress must be set before any load, since resolvePath resolves every import
                // location against it.
                setBaseUrl(txtWsdlUrl.Text);
                // Both maps are recreated so names and hashes from an earlier run are not reused.
                importedSchemas = new Dictionary<string, string>();
                importedWsdl = new Dictionary<long, string>();

                XDocument wsdl = loadExternalUrl(txtWsdlUrl.Text);
                // parse rewrites import locations inside wsdl in place and saves each imported
                // file, so the entry document is saved only afterwards, with its references
                // already pointing at local names.
                parse(wsdl, "Entry.wsdl");
                saveToFile("Entry.wsdl", wsdl);

                using (ZipFile zip = new ZipFile())
                {
                    foreach(FileInfo fileInfo in temporaryFolder.GetFiles())
                    {
                        // Every file goes to the zip root; names from convertUrlToFileName contain
                        // no path separators, so the temp folder is flat.
                        zip.AddFile(fileInfo.FullName, "\\");
                    }
                    zip.Save(txtZipFile.Text);
                }
            }
            catch (XmlException)
            {
                // Load failures of imported files arrive wrapped as LoadExternalFileException, so
                // this message covers malformed XML in the entry document.
                Helper.ShowMessage("Selected file is not well formated XML");
            }
            catch (LoadExternalFileException ex)
            {
                Helper.ShowMessage("Wsdl contains external file which cannot be loaded. File: " + ex.Filename + ".");
            }
            catch (FileNotFoundException ex)
            {
                Helper.ShowMessage(ex.Message);
            }
            catch (Exception ex)
            {
                Helper.ShowMessage(ex.Message);
            }
            finally
            {
                // Runs on success and failure alike, so the scratch folder is removed and the
                // controls re-enabled in every case.
                if (temporaryFolder.Exists)
                {
                    temporaryFolder.Delete(true);
                }
                updateGui(true);
            }
        }

        /// <summary>
        /// Loads url through the shared resolver with DTDs ignored; on HTTP 401 it asks for
        /// credentials and retries, looping until a load succeeds, the dialog is cancelled or
        /// another error is thrown.
        /// </summary>
        private XDocument loadExternalUrl(string url)
        {
            bool again = false;
            do
            {
                try
                {
                    using (XmlTextReader reader = new XmlTextReader(url) { XmlResolver = xmlResolver, DtdProcessing = DtdProcessing.Ignore })
                    {
                        return XDocument.Load(reader);
                    }
                }
                catch (WebException ex)
                {
                    // Only an HTTP 401 leads to a prompt; any other WebException, or a cancelled
                    // dialog, is rethrown unchanged.
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        PasswordBox passwordBox = new PasswordBox();
                        if (passwordBox.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                        {
                            again = true;
                            xmlResolver.Credentials = passwordBox.GetCredentials();
                            // continue jumps to the while test, which sees again set and repeats
                            // the load with the new credentials.
                            continue;
                        }
                    }
                    throw;
                }
            } while (again);
            return null;
        }

        /// <summary>
        /// When enabling, Generate is enabled only if both the WSDL URL and the zip path are
        /// non-blank.
        /// </summary>
        private void updateGui(bool enabled)
        {
            this.Cursor = enabled ? Cursors.Default : Cursors.WaitCursor;
            txtZipFile.Enabled = enabled;
            txtWsdlUrl.Enabled = enabled;
            btnBrowse.Enabled = enabled;
            btnGenerate.Text = enabled ? "&Generate ZIP" : "Generating... Please Wait";
            btnGenerate.Enabled = enabled && !string.IsNullOrWhiteSpace(txtWsdlUrl.Text) && !string.IsNullOrWhiteSpace(txtZipFile.Text);
        }

        /// <summary>
        /// Returns the targetNamespace of a WSDL definitions root, or null. For WSDL it records the
        /// document's hash, then follows wsdl:import elements before the xsd:schema blocks inside
        /// wsdl:types.
        /// </summary>
        private string parse(XDocument wsdlDocument, string fileName = null)
        {
            string targetNamespace = null;
            XElement wsdl_definition = wsdlDocument.Element(XName.Get("definitions", Namespaces.wsdlNS.NamespaceName));
            if (wsdl_definition != null)
            {
                targetNamespace = (string)wsdl_definition.Attribute("targetNamespace");

                long wsdlHashCode = wsdlDocument.ToString().GetHashCode();
                // A later import with identical content can then point back here; "Entry.wsdl"
                // keeps its name through convertUrlToFileName.
                importedWsdl[wsdlHashCode] = convertUrlToFileName(fileName);

                importExternalWsdlFiles(wsdl_definition);
                XElement wsdl_types = wsdl_definition.Element(XName.Get("types", Namespaces.wsdlNS.NamespaceName));
                if (wsdl_types != null)
                {
                    foreach (var schema in wsdl_types.Elements(XName.Get("schema", Namespaces.xsdNS.NamespaceName)))
                    {
                        importExternalSchemaFiles(schema);
                    }
                }
            }

            // XDocument.Elements yields only the root, so this matches when the loaded file is
            // itself a schema.
            foreach (var schema in wsdlDocument.Elements(XName.Get("schema", Namespaces.xsdNS.NamespaceName)))
            {
                importExternalSchemaFiles(schema);
            }

            return targetNamespace;
        }


        /// <summary>
        /// Prefixes a counter to the plain name until the name is free, e.g. "a.xsd" taken gives
        /// "1a.xsd", then "2a.xsd".
        /// </summary>
        private string generateUniqueLocalFile(string location)
        {
            string result = convertUrlToFileName(location);
            if (result != null && importedSchemas.Values.Contains(result))
            {
                int i = 1;
                do
                {
                    result = i + convertUrlToFileName(location);
                    i++;
                } while (importedSchemas.Values.Contains(result));
            }

            return result;
        }

        /// <summary>
        /// For each xsd:import or xsd:include with a schemaLocation, saves the target once under a
        /// local name and points schemaLocation at it. An include has no namespace attribute, so
        /// the enclosing schema's targetNamespace takes its place in the key.
        /// </summary>
        private void importExternalSchemaFiles(XElement schema)
        {
            var imports = schema.Elements(XName.Get("import", Namespaces.xsdNS.NamespaceName));
            var includes = schema.Elements(XName.Get("include", Namespaces.xsdNS.NamespaceName));

            foreach (var import in imports.Union(includes).ToList())
            {
                var schemaLocation = import.Attribute("schemaLocation");
                var nst = import.Attribute("namespace");
                if (schemaLocation != null)
                {
                    if (nst == null)
                    {
                        nst = schema.Attribute("targetNamespace");
                    }
                    Uri oldBaseAddress = BaseAddress;
                    string externalFile = resolvePath(schemaLocation.Value);
                    string key = (string)nst + externalFile;
                    if (importedSchemas.ContainsKey(key))
                    {
                        schemaLocation.Value = importedSchemas[key];
                    }
                    else
                    {
                        string uniqueLocal = generateUniqueLocalFile(schemaLocation.Value);
                        if (uniqueLocal != null)
                        {
                            // Reserved before loading, so generateUniqueLocalFile in nested
                            // imports treats this name as taken.
                            importedSchemas.Add(key, uniqueLocal);
                        }
                        XDocument doc = null;
                        try
                        {
                            // Relative locations inside the loaded schema resolve against its own
                            // address until BaseAddress is restored after saving.
                            BaseAddress = new Uri(externalFile);
                            doc = loadExternalUrl(externalFile);
                        }
                        catch (Exception ex)
                        {
                            // The schemaLocation text as written, not the resolved path, is
                            // reported to the user.
                            throw new LoadExternalFileException("Cannot load external xsd file", ex, schemaLocation.Value);
                        }
                        // Nested files are handled depth-first, and this one is saved only after
                        // its own references are rewritten.
                        parse(doc, schemaLocation.Value);
                        schemaLocation.Value = uniqueLocal;
                        saveToFile(uniqueLocal, doc);
                        BaseAddress = oldBaseAddress;
                    }
                }
            }
        }

        /// <summary>
        /// An empty or null name saves nothing and returns null.
        /// </summary>
        private string saveToFile(string fileName, XDocument doc)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                string file = Path.Combine(temporaryFolder.FullName, fileName);
                doc.Save(file);
                return fileName;
            }
            return null;
        }


        /// <summary>
        /// Joins the runs of letters, digits and dots in url with underscores, dropping every other
        /// character, e.g. "schemas/my-file.xsd?id=1" gives "schemas_my_file.xsd_id_1".
        /// </summary>
        private string convertUrlToFileName(string url)
        {
            List<string> pathParams = new List<string>();
            string s = "";

            Regex splitRegex = new Regex("[a-z.0-9]+", RegexOptions.IgnoreCase);
            foreach (Match item in splitRegex.Matches(url))
            {
                pathParams.Add(item.Value);
            }

            for (int i = 0; i < pathParams.Count; i++)
            {
                s += pathParams[i];
                s += "_";
            }

            // Removes the underscore left after the last part; a url with no matching character
            // yields an empty string.
            return s.TrimEnd('_');
        }
        /// <summary>
        /// Maps the hash of a WSDL document's serialized text to its local file name, so the same
        /// content reached under different locations is saved once.
        /// </summary>
        private Dictionary<long, string> importedWsdl = new Dictionary<long, string>();

        /// <summary>
        /// For each wsdl:import with a location, loads the file and looks up its content hash: a
        /// known hash only rewrites location, a new one is registered before the recursive parse,
        /// then the file is saved and location points at its local name.
        /// </summary>
        private void importExternalWsdlFiles(XElement wsdl_definitions)
        {
            foreach (var import in wsdl_definitions.Elements(XName.Get("import", Namespaces.wsdlNS.NamespaceName)))
            {
                var location = import.Attribute("location");
                if (location != null)
                {
                    XDocument doc = null;
                    Uri oldBaseAddress = BaseAddress;
                    long wsdlHashCode;

                    try
                    {
                        string externalFile = resolvePath(location.Value);
                        doc = loadExternalUrl(externalFile);
                        wsdlHashCode = doc.ToString().GetHashCode();
                        if (importedWsdl.ContainsKey(wsdlHashCode))
                        {
                            location.Value = importedWsdl[wsdlHashCode];
                            continue;
                        }
                        else
                        {
                            importedWsdl.Add(wsdlHashCode, convertUrlToFileName(location.Value));
                            BaseAddress = new Uri(externalFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in resolving, loading or hashing is reported with the
                        // location text as written in the document.
                        throw new LoadExternalFileException("Cannot load external wsdl file", ex, location.Value);
                    }
                    parse(doc, location.Value);
                    string local = importedWsdl[wsdlHashCode];
                    location.Value = local;
                    saveToFile(local, doc);
                    BaseAddress = oldBaseAddress;
                }
            }
        }

        /// <summary>
        /// Set per run by setBaseUrl and swapped while an imported file is processed.
        /// </summary>
        Uri BaseAddress { get; set; }

        internal string resolvePath(string file)
        {
            return xmlResolver.ResolveUri(BaseAddress, file).ToString();
        }

        private void setBaseUrl(string wsdl)
        {
            Uri res = new Uri(wsdl, UriKind.RelativeOrAbsolute);
            if (!res.IsAbsoluteUri)
            {
                //base URL is not set -> resolve baseUrl from current location (for example, for WCF WSDL)
                BaseAddress = xmlResolver.ResolveUri(null, wsdl);
            }
            else
            {
                BaseAddress = new Uri(wsdl);
            }
        }

        /// <summary>
        /// Wired to both text boxes, so editing either re-evaluates whether Generate may be
        /// enabled.
        /// </summary>
        private void txtWsdlUrl_TextChanged(object sender, EventArgs e)
        {
            updateGui(true);
        }



        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWindow));
            this.lblWsdlUrl = new System.Windows.Forms.Label();
            this.lblOutputZip = new System.Windows.Forms.Label();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.txtWsdlUrl = new System.Windows.Forms.TextBox();
            this.txtZipFile = new System.Windows.Forms.TextBox();
            this.btnGenerate = new System.Windows.Forms.Button();
            this.lblDescription = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblWsdlUrl
            // 
            this.lblWsdlUrl.AutoSize = true;
            this.lblWsdlUrl.Location = new System.Drawing.Point(13, 13);
            this.lblWsdlUrl.Name = "lblWsdlUrl";
            this.lblWsdlUrl.Size = new System.Drawing.Size(58, 13);
            this.lblWsdlUrl.TabIndex = 0;
            this.lblWsdlUrl.Text = "&WSDL Url:";
            // 
            // lblOutputZip
            // 
            this.lblOutputZip.AutoSize = true;
            this.lblOutputZip.Location = new System.Drawing.Point(13, 39);
            this.lblOutputZip.Name = "lblOutputZip";
            this.lblOutputZip.Size = new System.Drawing.Size(62, 13);
            this.lblOutputZip.TabIndex = 2;
            this.lblOutputZip.Text = "Output &ZIP:";
            // 
            // btnBrowse
            // 
            this.btnBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowse.Location = new System.Drawing.Point(414, 34);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(25, 23);
            this.btnBrowse.TabIndex = 4;
            this.btnBrowse.Text = "&...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // txtWsdlUrl
            // 
            this.txtWsdlUrl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtWsdlUrl.Location = new System.Drawing.Point(77, 10);
            this.txtWsdlUrl.Name = "txtWsdlUrl";
            this.txtWsdlUrl.Size = new System.Drawing.Size(331, 20);
            this.txtWsdlUrl.TabIndex = 1;
            this.txtWsdlUrl.TextChanged += new System.EventHandler(this.txtWsdlUrl_TextChanged);
            // 
            // txtZipFile
            // 
            this.txtZipFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtZipFile.Location = new System.Drawing.Point(77, 36);
            this.txtZipFile.Name = "txtZipFile";
            this.txtZipFile.Size = new System.Drawing.Size(331, 20);
            this.txtZipFile.TabIndex = 3;
            this.txtZipFile.Text = "wsdl.zip";
            this.txtZipFile.TextChanged += new System.EventHandler(this.txtWsdlUrl_TextChanged);
            // 
            // btnGenerate
            // 
            this.btnGenerate.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnGenerate.Enabled = false;
            this.btnGenerate.Location = new System.Drawing.Point(122, 81);
            this.btnGenerate.Name = "btnGenerate";
            this.btnGenerate.Size = new System.Drawing.Size(213, 30);
            this.btnGenerate.TabIndex = 5;
            this.btnGenerate.Text = "&Generate ZIP";
            this.btnGenerate.UseVisualStyleBackColor = true;
            this.btnGenerate.Click += new System.EventHandler(this.btnGenerate_Click);
            // 
            // lblDescription
            // 
            this.lblDescription.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblDescription.Location = new System.Drawing.Point(16, 120);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(423, 160);
            this.lblDescription.TabIndex = 6;
            this.lblDescription.Text = resources.GetString("lblDescription.Text");
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(451, 289);
            this.Controls.Add(this.lblDescription);
            this.Controls.Add(this.btnGenerate);
            this.Controls.Add(this.txtZipFile);
            this.Controls.Add(this.txtWsdlUrl);
            this.Controls.Add(this.btnBrowse);
            this.Controls.Add(this.lblOutputZip);
            this.Controls.Add(this.lblWsdlUrl);
            this.MinimumSize = new System.Drawing.Size(354, 163);
            this.Name = "MainWindow";
            this.Text = "EasyWsdl - WsdlUtil v1.3";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        /// <summary>
        /// txtZipFile starts as "wsdl.zip" and btnGenerate starts disabled, as set in
        /// InitializeComponent, until a text change calls updateGui.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblWsdlUrl;
        private System.Windows.Forms.Label lblOutputZip;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.TextBox txtWsdlUrl;
        private System.Windows.Forms.TextBox txtZipFile;
        private System.Windows.Forms.Button btnGenerate;
        private System.Windows.Forms.Label lblDescription;
    }
}
