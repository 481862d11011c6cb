using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace LaunchUpdater
{
    /// <summary>
    /// Lets setup custom actions and InstallUtil find and run this installer class.
    /// </summary>
    [RunInstaller(true)]
    public class XmlInstaller : Installer
    {
        /// <summary>
        /// Selects which autostart list is edited: dll.xml or exe.xml.
        /// </summary>
        private enum XmlTarget
        {
            ExeXml,
            DllXml
        }

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Defaults to ExeXml until ExtractParameters reads the target parameter.
        /// </summary>
        XmlTarget _target;
        string name;
        string path;
        string xmlPath; // path to the xml files

        public XmlInstaller()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// override default Install method to perform after setup tasks.
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // Runs after the base install; any parameter or file error here is logged and leaves
            // the install in place.
            AddEntry();
        }

        /// <summary>
        /// override default Uninstall method to perform after uninstall tasks.
        /// </summary>
        /// <param name="savedState"></param>
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
            RemoveEntry();
        }

        /// <summary>
        /// override default Rollback method to perform post setup cancelled tasks.
        /// </summary>
        /// <param name="savedState"></param>
        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);
            // A rollback can happen before AddEntry ran; RemoveEntry then finds no entry and
            // changes nothing.
            RemoveEntry();
        }
 
        /// <summary>
        /// add launch.addon entry to the xml file
        /// </summary>
        private void AddEntry()
        {
            if (!ExtractParameters())
                return;
            // With create true a missing file yields a fresh skeleton, so the backup below may be
            // of that skeleton rather than of an existing file.
            XmlDocument xd = OpenSourceXml(true);
            if (xd != null)
            {
                // save a copy of the original xml document
                SaveTargetXml(xd, TargetBackup());

                // update entries
                XmlNode xn = xd.SelectSingleNode("/SimBase.Document");
                if (xn != null)
                {
                    XmlNode xnDisabled = xn.SelectSingleNode("Disabled");
                    if (xnDisabled != null)
                    {
                        XmlNode xnDisabledValue = xnDisabled.FirstChild;
                        // The global switch is compared case-insensitively; the per-entry check
                        // further down compares against "True" exactly.
                        if (xnDisabledValue != null && xnDisabledValue.Value.ToLower() == "true")
                        {
                            // check for other apps using the xml autostart and warn
                            bool hit = false;
                            // Matches only entries whose Disabled text is exactly 'False'
                            // (case-sensitive), and our own name is filtered out below, so the
                            // list shows only add-ons that would start alongside ours.
                            XmlNodeList xnlOthers = xd.SelectNodes("/SimBase.Document/Launch.Addon[Disabled='False']/Name");
                            StringBuilder sb = new StringBuilder();
                            foreach (XmlNode xnOthers in xnlOthers)
                            {
                                if (xnOthers.InnerText != name)
                                {
                                    hit = true;
                                    sb.AppendFormat("\t{0}\n", xnOthers.InnerText);
                                }
                            }
                            string message = "Automatically starting applications along with FSX is currently disabled.\n" +
                                "To automatically start " + name + " this must be enabled in an FSX xml file.\n";
                            if(hit)
                                message += "\nOther add-on's that will be started from your FSX xml file:\n\n" + sb.ToString();
                            message += "\nDo you want to enable the autostart file?";
                            // prompt
                            if (DialogResult.Yes == MessageBox.Show(message,
                                name + " Installer", MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                            {
                                xnDisabledValue.Value = "False";
                            }
                        }
                    }

                    // serch for existing entry
                    xnDisabled = xn.SelectSingleNode("Launch.Addon[Name=" + XPathLiteral(name) + "]");
                    // An existing entry only has Disabled switched back on; its Path, ManualLoad
                    // and position are left as they were.
                    if (xnDisabled != null) // fix old install entry
                    {
                        xnDisabled = xnDisabled.SelectSingleNode("Disabled");
                        if (xnDisabled != null && xnDisabled.FirstChild != null && xnDisabled.FirstChild.Value == "True")
                        {
                            xnDisabled.FirstChild.Value = "False";  // enable the entry
                        }
                    }
                    else
                    {
                        // add an entry if one doesnt exist
                        XmlElement xe = xd.CreateElement("Launch.Addon");
                        // New entries go last under the root, with children in the order Name,
                        // Disabled, ManualLoad, Path.
                        xn.AppendChild(xe);

                        XmlElement xeName = xd.CreateElement("Name");
                        xe.AppendChild(xeName);
                        xeName.AppendChild(xd.CreateTextNode(name));

                        XmlElement xeDisabled = xd.CreateElement("Disabled");
                        xe.AppendChild(xeDisabled);
                        xeDisabled.AppendChild(xd.CreateTextNode("False"));

                        XmlElement xeManual = xd.CreateElement("ManualLoad");
                        xe.AppendChild(xeManual);
                        xeManual.AppendChild(xd.CreateTextNode("False"));

                        XmlElement xePath = xd.CreateElement("Path");
                        xe.AppendChild(xePath);
                        xePath.AppendChild(xd.CreateTextNode(path));
                    }
                }
                // save the file
                SaveTargetXml(xd, TargetName());
            }
        }

        /// <summary>
        /// remove launch.addon entry from the xml file
        /// </summary>
        private void RemoveEntry()
        {
            if (!ExtractParameters())
                return;
            // create is false: a missing file means there is no entry to remove, and no file is
            // created.
            XmlDocument xd = OpenSourceXml(false);
            if (xd != null)
            {
                // find the main entry
                XmlNode xn = xd.SelectSingleNode("/SimBase.Document");
                // find and remove our entry
                XmlNode xn2 = xd.SelectSingleNode("/SimBase.Document/Launch.Addon[Name=" + XPathLiteral(name) + "]");
                // The backup is written only when there is something to remove, so a no-op
                // uninstall or rollback leaves any earlier backup untouched.
                if (xn2 != null)
                {
                    // save a copy of the original xml document
                    SaveTargetXml(xd, TargetBackup());
                    // The XPath above selects only direct children of the root, so xn is the
                    // parent of xn2.
                    xn.RemoveChild(xn2);
                    // save the file
                    SaveTargetXml(xd, TargetName());
                }
            }
        }

        /// <summary>
        /// quote a value for use as an xpath string literal
        /// </summary>
        /// <param name="value">value to quote</param>
        /// <returns>xpath literal expression</returns>
        private static string XPathLiteral(string value)
        {
            // A null value is matched as the empty string.
            if (value == null)
                value = "";
            // No single quote inside, so a plain single-quoted literal is enough.
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            // Both quote kinds present: XPath 1.0 has no escape inside a literal, so split at each
            // single quote and rejoin with concat. For a'b"c this yields concat('a',"'",'b"c').
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// read the parameters 
        /// </summary>
        /// <returns>true if successfull</returns>
        private bool ExtractParameters()
        {
            bool hit = true;
            // parameters are provided by the installer
            if (Context.Parameters.ContainsKey("target"))
            {
                // Target is matched case-insensitively; any value other than dll or exe fails.
                if (Context.Parameters["target"].ToLower() == "dll")
                    _target = XmlTarget.DllXml;
                else if (Context.Parameters["target"].ToLower() == "exe")
                    _target = XmlTarget.ExeXml;
                else
                    hit = false; // unknown target
            }
            else
                hit = false; // required, fail

            if (Context.Parameters.ContainsKey("name"))
                name = Context.Parameters["name"];
            else
                hit = false; // required, fail

            // Path is optional and defaults to empty; it is used only when a new entry is created.
            if (Context.Parameters.ContainsKey("path"))
                path = Context.Parameters["path"];
            else
                path = "";

            // calculate default search path
            const string FSFolder = @"Microsoft\FSX";
            // Computed even when a required parameter is missing, e.g. %AppData%\Microsoft\FSX.
            xmlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FSFolder);

            // Failure is only logged, not thrown, so the install or uninstall itself still
            // succeeds.
            if(!hit)
                Context.LogMessage("Launch updater: Failed to extract parameters.");
            return hit;
        }

        /// <summary>
        /// create the xml doc from file or return a new one
        /// </summary>
        /// <param name="create">if true create a new file</param>
        /// <returns>xml doc, or null</returns>
        private XmlDocument OpenSourceXml(bool create)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.CloseInput = true;
            // Whitespace nodes of an existing file are kept.
            settings.IgnoreWhitespace = false;

            XmlDocument xd = new XmlDocument();
            try
            {
                // Disposing the reader releases the file before it is rewritten under the same name,
                // and also when Load throws on a malformed file.
                using (XmlReader xr = XmlReader.Create(TargetName(), settings))
                {
                    xd.Load(xr);
                }
            }
            catch (FileNotFoundException)
            {
                // Only a missing file is handled here. A missing folder raises
                // DirectoryNotFoundException, which falls through to the general handler.
                if(!create)
                    return null;    // exit now if not creating
                // create a new doc
                xd.AppendChild(xd.CreateXmlDeclaration("1.0", "Windows-1252", string.Empty));
                // build initial structure
                XmlNode xn = xd.CreateElement("SimBase.Document");
                xd.AppendChild(xn);
                XmlAttribute xa = xd.CreateAttribute("Type");
                xa.Value = "Launch";
                xn.Attributes.Append(xa);
                xa = xd.CreateAttribute("version");
                xa.Value = "1,0";
                xn.Attributes.Append(xa);
                XmlNode xn2 = xd.CreateElement("Descr");
                xn.AppendChild(xn2);
                xn2.AppendChild(xd.CreateTextNode("Launch"));
                xn2 = xd.CreateElement("Filename");
                xn.AppendChild(xn2);
                // Filename must name the same file that TargetName resolves for this target.
                if (_target == XmlTarget.DllXml)
                    xn2.AppendChild(xd.CreateTextNode("dll.xml"));
                else
                    xn2.AppendChild(xd.CreateTextNode("exe.xml"));
                xn2 = xd.CreateElement("Disabled");
                xn.AppendChild(xn2);
                xn2.AppendChild(xd.CreateTextNode("False"));
                xn2 = xd.CreateElement("Launch.ManualLoad");
                xn.AppendChild(xn2);
                xn2.AppendChild(xd.CreateTextNode("False"));
                return xd;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, e.ToString());
                Context.LogMessage("Exception opening xml file:" + e.Message);
                return null;
            }
            return xd;
        }

        /// <summary>
        /// save the xml file to the target
        /// </summary>
        /// <param name="xd">xml document</param>
        /// <param name="name">full file name to save to</param>
        /// <returns>true if successful</returns>
        private bool SaveTargetXml(XmlDocument xd, string name)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = Encoding.GetEncoding(1252);  // always use 1252, no matter what the OS is set to.

            try
            {
                XmlWriter xw = XmlWriter.Create(name, settings);
                xd.Save(xw);
                xw.Close();
                return true;
            }
            catch (Exception e)
            {
                Context.LogMessage("Exception saving xml file:" + e.Message);
            }
            return false;
        }

        /// <summary>
        /// format the proper filename
        /// </summary>
        /// <returns>target file name for the xml</returns>
        private string TargetName()
        {
            if (_target == XmlTarget.DllXml)
                return Path.Combine(xmlPath, "dll.xml");
            else
                return Path.Combine(xmlPath, "exe.xml");
        }

        /// <summary>
        /// format a name for the original backup xml file
        /// </summary>
        /// <returns>back xml filename</returns>
        private string TargetBackup()
        {
            // Named after the add-on, e.g. name "Foo" with a dll target gives Foo_dll.xml in the
            // same folder; each run overwrites it.
            if(_target == XmlTarget.DllXml)
                return Path.Combine(xmlPath, name + "_dll.xml");
            else
                return Path.Combine(xmlPath, name + "_exe.xml");
        }

    }
}
