/*
 * Stores the chosen logging level as an XML-serialized file named logconfig.xml in the platform's
 * data storage folder.
 */
using System.IO;
using System.Xml.Serialization;
using Dorveren.MobileX.Common.Interfaces;

namespace Dorveren.MobileX.Common
{
    public class LoggerConfig
    {
        private const string CONFIG_FILE = "logconfig.xml";

        public LoggingLevel Level { get; set; }

        /// <summary>
        /// Returns null when the file is missing or when opening or deserializing it throws, so
        /// callers fall back to their own default level.
        /// </summary>
        public static LoggerConfig LoadLoggerConfig(ICommonPlatform platformService)
        {
            LoggerConfig config = null;

            string configFile = Path.Combine(platformService.GetDataStoragePath(), CONFIG_FILE);
            FileSystem fileSystem = FileSystem.Current;
            try
            {
                if (fileSystem.FileExists(configFile))
                {
                    XmlSerializer ser = new XmlSerializer(typeof(LoggerConfig));
                    using (Stream stream = fileSystem.OpenFileForRead(configFile))
                        config = ser.Deserialize(stream) as LoggerConfig;
                }
            }
            catch
            {
            }
            return config;
        }

        /// <summary>
        /// Overwrites the file with the given config. Any I/O or serialization error is swallowed
        /// and reported nowhere.
        /// </summary>
        public static void SaveLoggerConfig(LoggerConfig config, ICommonPlatform platformService)
        {
            string configFile = Path.Combine(platformService.GetDataStoragePath(), CONFIG_FILE);
            FileSystem fileSystem = FileSystem.Current;
            XmlSerializer ser = new XmlSerializer(typeof(LoggerConfig));
            try
            {
                using (Stream stream = fileSystem.CreateFile(configFile))
                    ser.Serialize(stream, config);
            }
            catch
            {
            }
        }
    }
}
