/*
 * Parses the configuration into a static dictionary that Get reads from, returning the caller's
 * default or throwing when a key is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TelneRio.Utils
{
    /// <summary>
    /// Reads key=value lines from TelneRio.conf beside the assembly. The file is loaded once, on
    /// the first Get.
    /// </summary>
    class Configs
    {
        private const string CONFIG_FILE_NAME = "TelneRio.conf";
        /// <summary>
        /// A default equal to this sentinel means no default, so Get rethrows for a missing key. A
        /// real default of "null" behaves the same way.
        /// </summary>
        private const string NULL_VALUE = "null";
        private const char CONFIG_DELIMITER = '=';

        private static Dictionary<string, string> _configDict;

        static Dictionary<string, string> ConfigDict
        {
            get
            {
                // LoadConfig runs only while the cache is still null.
                if (Configs._configDict == null)
                {
                    Configs.LoadConfig();
                }
                return _configDict;
            }
        }

        public static string Get(string key, string defaultValue = NULL_VALUE)
        {
            try
            {
                return Configs.ConfigDict[key];
            } 
            catch (KeyNotFoundException knfe)
            {
                if (defaultValue != NULL_VALUE)
                {
                    return defaultValue;
                } 
                else
                {
                    throw knfe;
                }
            }
        }

        public static void LoadConfig()
        {
            Configs._configDict = new Dictionary<string, string>();
            // CodeBase is a file URI, and GetDirectoryName leaves a "file:\" prefix (Windows) or a
            // "file:" prefix (Mono) that is stripped here.
            string configFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase), Configs.CONFIG_FILE_NAME).Replace(@"file:\","").Replace("file:","");

            if (!File.Exists(configFile))
            {
                throw new ConfigurationException("Configuration file doesn't exist");
            }

            string[] configFileLines;

            try
            {
                configFileLines = File.ReadAllLines(configFile);
            }
            catch (Exception e)
            {
                throw new ConfigurationException("Unable to read configuration file", e);
            }

            for (var lineIndex = 0; lineIndex < configFileLines.Length; lineIndex++)
            {
                // Only lines whose first character is # are comments, so an indented # line is
                // parsed as a setting.
                if (!configFileLines[lineIndex].StartsWith("#"))
                {
                    var key_pair = configFileLines[lineIndex].Split(Configs.CONFIG_DELIMITER);
                    
                    // A line with no delimiter, blank lines included, splits into one part and
                    // aborts loading.
                    if (key_pair.Length < 2)
                    {
                        throw new ConfigurationException(String.Format("Configuration file format is incorrect on line {0}: '{1}'",
                             lineIndex + 1, configFileLines[lineIndex]));                        
                    }

                    // Everything after the first = is rejoined, so ProcessArguments=--port=80
                    // stores the value --port=80. Keys and values are not trimmed, and a duplicate
                    // key makes Dictionary.Add throw.
                    Configs._configDict.Add(key_pair[0], String.Join(Configs.CONFIG_DELIMITER.ToString(), key_pair.Skip(1).ToArray()));
                }
            }
        }
    }
}
