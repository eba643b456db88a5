using System;
using System.Xml;

namespace DRAMEVAN.Utils.CE.Misc
{
    /// <summary>
    /// Settings kept as &lt;add key="" value=""/&gt; entries under configuration/appSettings in
    /// an XML file. Every change is written to the file at once.
    /// </summary>
    public class AppSettings
    {
        private string _file;
        private XmlDocument _doc = new XmlDocument();

        public AppSettings(string file)
        {
            _file = file;
            _doc.Load(file);
        }

        /// <summary>
        /// Gives an empty string for a key that the file does not hold.
        /// </summary>
        public string GetSettingDefault(string key)
        {
            return GetSettingDefault(key, String.Empty);
        }

        public string GetSettingDefault(string key, string dflt)
        {
            XmlElement node = FindSetting(key);
            return node != null ? node.GetAttribute("value") : dflt;
        }

        /// <summary>
        /// A key that the file does not hold yet is added.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            XmlElement node = FindSetting(key);
            if (node == null)
            {
                node = _doc.CreateElement("add");
                node.SetAttribute("key", key);
                _doc.DocumentElement["appSettings"].AppendChild(node);
            }
            node.SetAttribute("value", value);
            _doc.Save(_file);
        }

        private XmlElement FindSetting(string key)
        {
            foreach (XmlElement node in _doc.DocumentElement["appSettings"].GetElementsByTagName("add"))
            {
                if (node.GetAttribute("key") == key)
                {
                    return node;
                }
            }
            return null;
        }
    }
}
