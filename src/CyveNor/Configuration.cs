/*
 * Loads and caches one XML configuration document per user, named after the executable, and hands
 * out its root element. The RootNode getter builds the document on first access. It looks first
 * for a per-user copy in a fixed subfolder of local application data, then for one beside the
 * executable, which it copies into place, and otherwise it creates an empty one. Save writes the
 * cached document back to the per-user path that the getter recorded, so Save does nothing until
 * RootNode has been read once.
 */
using System;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Text;

namespace CyveNor
{
    public static class Configuration
    {
        /// <summary>
        /// Cached document and its per-user file; both are filled in during the first RootNode
        /// access and read by Save.
        /// </summary>
        private static XmlDocument Doc;
        private static FileInfo lc;
        public static XmlNode RootNode
        {
            get
            {
                string AppPath = Application.ExecutablePath;
                string[] parts = AppPath.Split('\\', '/');
                AppPath = parts[parts.Length - 1];
                // Splits the bare file name on '.', so parts[0] is the text before the first dot:
                // 'tool.exe' gives 'tool', and 'my.tool.exe' gives just 'my'. This name picks both
                // the .conf file and the expected root element.
                parts = AppPath.Split('.');
                if (Doc == null)
                {
                    string appdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    StringBuilder sb = new StringBuilder(appdata);
                    sb.Append(@"\HauchBach");
                    DirectoryInfo subdir = new DirectoryInfo(sb.ToString());
                    if (!subdir.Exists)
                        subdir.Create();
                    
                    Doc = new XmlDocument();

                    sb = new StringBuilder(subdir.FullName);
                    sb.Append('\\');
                    sb.Append(parts[0]);
                    sb.Append(".conf");
                    lc = new FileInfo(sb.ToString());
                    if (lc.Exists)
                        Doc.Load(lc.FullName);
                    else
                    {
                        sb = new StringBuilder(Application.StartupPath);
                        sb.Append('\\');
                        sb.Append(parts[0]);
                        sb.Append(".conf");
                        FileInfo fi = new FileInfo(sb.ToString());
                        if (fi.Exists)
                        {
                            File.Copy(fi.FullName, lc.FullName, true);
                            Doc.Load(lc.FullName);
                        }
                        else
                        {
                            Doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><" +
                                parts[0] + "></" + parts[0] + ">");
                            Doc.Save(lc.FullName);
                            // The freshly written file is loaded again into a new document, so the
                            // cache matches what is on disk.
                            Doc = new XmlDocument();
                            Doc.Load(lc.FullName);
                        }
                    }
                }
                // Looks up the top-level element by that name; a loaded file whose root element
                // has another name yields null.
                return Doc[parts[0]];
            }
        }
        public static void Save()
        {
            if (Doc != null)
                Doc.Save(lc.FullName);
        }
    }
}
