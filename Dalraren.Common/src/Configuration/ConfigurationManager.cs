/*
 * Stores one object of type T as indented XML in a per-user application-data folder and reads it
 * back. Every path member builds the same location, ApplicationData\AppName\(ConfigName or
 * AppName).xml, through ConfigPath, which creates the folder when it is missing. Save writes the
 * text only when Serialize succeeds. Load returns null instead of throwing when the file is
 * missing or unreadable.
 */
using System;
using System.Xml;
using System.Windows;
using System.Xml.Serialization;
using Alphaleonis.Win32.Filesystem;

namespace Dalraren.Common.Configuration
{
    public class ConfigurationManager<T>
    {
        /// <summary>
        /// The name of the application.  It should not contain any characters that are illegal in a Windows filename.
        /// </summary>
        public string AppName { get; set; }

        /// <summary>
        /// [Optional] The name of the configuration.  If not set, use AppName.
        /// </summary>
        public string ConfigName { get; set; }

        /// <summary>
        /// ConfigName may stay null; the file name then falls back to AppName, so appName "MyTool"
        /// maps to ...\MyTool\MyTool.xml while configName "Work" gives ...\MyTool\Work.xml, the
        /// folder always named by AppName.
        /// </summary>
        public ConfigurationManager(string appName, string configName = null)
        {
            this.AppName = appName;
            this.ConfigName = configName;
        }

        /// <summary>
        /// Returns false without touching the disk when value is null or serialization fails;
        /// exceptions from writing the file are not caught here and reach the caller, and an
        /// existing file is overwritten.
        /// </summary>
        public bool Save(T value)
        {
            string serializeXml = null;
            bool serializeResult = Serialize(value, ref serializeXml);
            if (serializeResult)
            {
                System.IO.File.WriteAllText(Path.Combine(ConfigPath, (ConfigName ?? AppName) + ".xml"), serializeXml);
            }
            return serializeResult;
        }

        public string FullPath
        {
            get
            {
                return Path.Combine(ConfigPath, (ConfigName ?? AppName) + ".xml");
            }
        }

        public bool Exists()
        {
            return File.Exists(Path.Combine(ConfigPath, (ConfigName ?? AppName) + ".xml"));
        }

        /// <summary>
        /// The result is an object the caller casts to T; null means the file is missing or its XML
        /// did not deserialize as T.
        /// </summary>
        public object Load()
        {
            XmlSerializer deserializer = new XmlSerializer(typeof(T));
            string configPath = Path.Combine(ConfigPath, (ConfigName ?? AppName) + ".xml");

            if (!File.Exists(configPath))
            {
                return null;
            }

            using (System.IO.TextReader reader = new System.IO.StringReader(System.IO.File.ReadAllText(configPath)))
            {
                try
                {
                    return deserializer.Deserialize(reader);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// On a null value or a serializer exception, serializeXml keeps whatever the caller passed
        /// in, and the exception is shown in a message box rather than thrown.
        /// </summary>
        public bool Serialize(T value, ref string serializeXml)
        {
            if (value == null)
            {
                return false;
            }
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                var stringWriter = new System.IO.StringWriter();
                // Two-space indents and CRLF line breaks, with newlines inside values also written
                // as CRLF.
                var settings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "  ",
                    NewLineChars = "\r\n",
                    NewLineHandling = NewLineHandling.Replace
                };


                using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
                {
                    serializer.Serialize(writer, value);
                    serializeXml = stringWriter.ToString();
                    writer.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private string ConfigPath
        {
            get
            {
                // Reading this property creates a missing folder, so Exists and FullPath create it
                // as well.
                var configPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), AppName);
                if (!Directory.Exists(configPath))
                {
                    Directory.CreateDirectory(configPath);
                }
                return configPath;
            }
        }
    }
}
