/*
 * Checks how Configs.LoadConfig reads TelneRio.conf from the test output folder, and what
 * Configs.Get then returns. Both facts overwrite or delete that one file and call the static
 * Configs, so each depends on writing the file before loading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelneRio.Utils;
using Xunit;

namespace TelneRio.Tests
{
    /// <summary>
    /// Configs reads TelneRio.conf beside TelneRio.exe, which the build copies into this folder.
    /// </summary>
    public class ConfigsTests
    {
        static readonly string ConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelneRio.conf");

        [Fact]
        public void ReadsKeyValueLines()
        {
            // The value keeps every '=' after the first one, so the line splits only at its first
            // '='.
            File.WriteAllLines(ConfigFile, new[] { "# a comment=ignored", "ProcessArguments=--port=8080 --a", "ApplicationName=App" });
            Configs.LoadConfig();

            Assert.Equal("--port=8080 --a", Configs.Get("ProcessArguments"));
            // A line starting with '#' adds no key, even though it holds an '='.
            Assert.Throws<KeyNotFoundException>(() => Configs.Get("# a comment"));
            // The second argument is returned when the key is absent.
            Assert.Equal("100", Configs.Get("RetriesCountOnFailure", "100"));
            Assert.Throws<KeyNotFoundException>(() => Configs.Get("ProcessExecutable"));
        }

        [Fact]
        public void RejectsMissingOrMalformedFile()
        {
            File.WriteAllLines(ConfigFile, new[] { "ApplicationName=App", "", "ProcessExecutable=run" });
            var malformed = Assert.Throws<ConfigurationException>(() => Configs.LoadConfig());
            Assert.Equal("Configuration file format is incorrect on line 2: ''", malformed.Message);

            File.Delete(ConfigFile);
            var missing = Assert.Throws<ConfigurationException>(() => Configs.LoadConfig());
            Assert.Equal("Configuration file doesn't exist", missing.Message);
        }
    }
}
