/*
 * Adds or removes a shortcut for an installed program, chosen by the first command-line argument.
 * The install directory comes from a registry value under the local machine hive. On install, the
 * shortcut in that directory is copied to the desktop; on uninstall, the desktop copy is deleted.
 * Install then edits the unattend.xml answer file on the system drive, creating the specialize
 * settings, the Shell-Setup component and the TaskbarLinks element where missing, and appends the
 * quoted shortcut path as the next free numbered Link element. Every early exit is a silent
 * return, and any exception in the XML step is swallowed.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Xml;

namespace WriteXml
{
    class Program
    {
        static void Main(string[] args)
        {
            // Every path that gets past the argument check sets this again, so the initial value
            // never decides the mode.
            bool bWriteMode = true;

            if (args == null || args.Length == 0)
            {
                return;
            }

            // Matching is case-insensitive through ToUpper and accepts the bare word or the word
            // after one slash or backslash, so "/install" and "\Install" both select install mode;
            // only args[0] is read, and any other value exits.
            if (args[0].ToUpper() == "INSTALL" ||
                args[0].ToUpper() == "/INSTALL" ||
                args[0].ToUpper() == "\\INSTALL")
            {
                bWriteMode = true;
            }
            else if (args[0].ToUpper() == "UNINSTALL" ||
                args[0].ToUpper() == "/UNINSTALL" ||
                args[0].ToUpper() == "\\UNINSTALL")
            {
                bWriteMode = false;
            }
            else
            {
                return;
            }

            String szLink = null;

            String szWindowsDir = Environment.SystemDirectory;
            String szXmlPath = szWindowsDir.Substring(0, 3) + @"Windows\Panther\unattend.xml";

            // A directory named preload at the drive root suppresses the desktop copy on install,
            // but not the answer-file edit.
            String szPreloadPath = szWindowsDir.Substring(0, 3) + @"preload";

            DirectoryInfo PreloadInfo = new DirectoryInfo(szPreloadPath);

            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ControlDeck");
            // A missing key or value ends the run before either mode does anything.
            if (key == null || key.GetValue("InstalledDir") == null)
            {
                return;
            }
            string szInstalledPath = (string)key.GetValue("InstalledDir");
            if (szInstalledPath == null || szInstalledPath == String.Empty)
            {
                return;
            }
            // The file name is appended with no separator, so the stored directory must end in a
            // backslash for this path to point inside it.
            szLink = szInstalledPath + @"ControlDeck.lnk";

            if (bWriteMode)
            {
                // The desktop copy is made only when the shortcut exists in the install directory
                // and no file of that name is already on the desktop, so an existing desktop
                // shortcut is never overwritten.
                if (!PreloadInfo.Exists)
                {
                    if (File.Exists(szLink))
                    {
                        string DesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\ControlDeck.lnk";
                        if (!File.Exists(DesktopPath))
                        {
                            File.Copy(szLink, DesktopPath);
                        }
                    }
                }
            }
            else
            {
                string DesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\ControlDeck.lnk";
                if (File.Exists(DesktopPath))
                {
                    File.Delete(DesktopPath);
                }
                // Uninstall stops here, so the answer file keeps any Link entry written by an
                // earlier install.
                return;
            }

            FileInfo file = new FileInfo(szXmlPath);
            // Without an existing answer file nothing is created, because the XML step only edits
            // a document it can load.
            if (!file.Exists)
            {
                return;
            }

            // The quoted form is both what gets written and what the Link loop below compares
            // against. An existing entry only counts as a duplicate if it was stored with the same
            // quotes.
            szLink = string.Format("\"{0}\"", szLink);
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(szXmlPath);

                // The queries need a prefix bound to the answer-file namespace, because unprefixed
                // XPath names would not match elements in that default namespace.
                XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
                manager.AddNamespace("unattend", "urn:schemas-microsoft-com:unattend");

                XmlElement elem0 = (XmlElement)doc.SelectSingleNode(
                    @"/unattend:unattend/unattend:settings[@pass='specialize']", manager);

                // An answer file without a specialize pass gets one, so the component below has a
                // place to go.
                if (elem0 == null)
                {
                    elem0 = doc.CreateElement(null, "settings", "urn:schemas-microsoft-com:unattend");
                    elem0.SetAttribute("pass", "specialize");
                    doc.DocumentElement.AppendChild(elem0);
                }

                XmlElement elem1 = (XmlElement)doc.SelectSingleNode(
                    @"/unattend:unattend/unattend:settings[@pass='specialize']/" +
                    @"unattend:component[@name='Microsoft-Windows-Shell-Setup']", manager);

                if (elem1 == null)
                {
                    // A newly created component holds no links yet, so TaskbarLinks and the first
                    // entry, Link0, are built along with it.
                    elem1 = doc.CreateElement(null, "component", "urn:schemas-microsoft-com:unattend");
                    elem1.SetAttribute("name", "Microsoft-Windows-Shell-Setup");
                    elem1.SetAttribute("processorArchitecture", "amd64");
                    elem1.SetAttribute("publicKeyToken", "31bf3856ad364e35");
                    elem1.SetAttribute("language", "neutral");
                    elem1.SetAttribute("versionScope", "nonSxS");
                    elem1.SetAttribute("xmlns:wcm", "http://schemas.microsoft.com/WMIConfig/2002/State");
                    elem1.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    elem0.AppendChild(elem1);

                    XmlElement elem2 = doc.CreateElement(null, "TaskbarLinks", "urn:schemas-microsoft-com:unattend");
                    elem1.AppendChild(elem2);

                    XmlElement elem3 = doc.CreateElement(null, "Link0", "urn:schemas-microsoft-com:unattend");
                    elem3.InnerText = szLink;
                    elem2.AppendChild(elem3);
                }
                else
                {
                    XmlElement elem2 = (XmlElement)doc.SelectSingleNode(
                    @"/unattend:unattend/unattend:settings[@pass='specialize']/" +
                    @"unattend:component[@name='Microsoft-Windows-Shell-Setup']/" +
                    @"unattend:TaskbarLinks", manager);

                    if (elem2 == null)
                    {
                        elem2 = doc.CreateElement(null, "TaskbarLinks", "urn:schemas-microsoft-com:unattend");
                        elem1.AppendChild(elem2);

                        XmlElement elem3 = doc.CreateElement(null, "Link0", "urn:schemas-microsoft-com:unattend");
                        elem3.InnerText = szLink;
                        elem2.AppendChild(elem3);
                    }
                    else
                    {
                        {
                            string tmpPath = @"/unattend:unattend/unattend:settings[@pass='specialize']/" +
                                @"unattend:component[@name='Microsoft-Windows-Shell-Setup']/" +
                                @"unattend:TaskbarLinks/unattend:Link{0}";

                            // Indices are probed from Link0 upward, and the loop ends at the first
                            // missing index or at an entry already holding this path. With Link0
                            // and Link1 holding other paths, Link2 is added; with only Link0 and
                            // Link2, the gap at Link1 is filled.
                            int nID = 0;
                            while (true)
                            {
                                XmlElement elem3 = (XmlElement)doc.SelectSingleNode(string.Format(tmpPath, nID), manager);
                                if (elem3 == null)
                                {
                                    elem3 = doc.CreateElement(null, string.Format("Link{0}", nID), "urn:schemas-microsoft-com:unattend");
                                    elem3.InnerText = szLink;
                                    elem2.AppendChild(elem3);
                                    break;
                                }
                                else if (elem3.InnerText == szLink)
                                {
                                    break;
                                }

                                nID++;
                            }
                        }
                    }
                }

                // Saving happens only after every step above succeeds; an exception anywhere in
                // the try block skips it and the catch discards the exception, so the file is left
                // as it was.
                doc.Save(szXmlPath);
            }
            catch (Exception)
            {
            }
        }
    }
}
