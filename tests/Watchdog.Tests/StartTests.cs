/*
 * Tests of startup helpers. The config written by ConfigHelper.RestoreConfig must hold every Main
 * setting at its default, and ConsoleOutHelper.LogInLog4Net must pass console output to the logger
 * it is given.
 */
using System;
using System.Configuration;
using System.IO;
using Garvifen.Terminal.Watchdog;
using Garvifen.Terminal.Watchdog.Helpers;
using log4net;
using log4net.Appender;
using log4net.Config;
using Xunit;

namespace Watchdog.Tests
{
    public class StartTests
    {
        [Fact]
        public void RestoredConfigHoldsEverySettingOfMain()
        {
            var path = Path.GetTempFileName();
            try
            {
                ConfigHelper.RestoreConfig(path);
                var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
                var section = (ClientSettingsSection)config.GetSection("userSettings/" + typeof(Main).FullName);

                // A setting missing from the file gives null through ?. and fails against its
                // default. Values are compared as XML text, so the int default 5000 must appear as
                // the text 5000.
                foreach (SettingsProperty property in Main.Default.Properties)
                    Assert.Equal(property.DefaultValue, section.Settings.Get(property.Name)?.Value.ValueXml.InnerText);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ConsoleOutputReachesTheLogger()
        {
            var appender = new MemoryAppender();
            // A repository with a random name keeps this MemoryAppender apart from the default
            // repository that other tests configure.
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            BasicConfigurator.Configure(repository, appender);
            // Saved so that it can be restored in finally, so that no writer set by LogInLog4Net
            // outlasts the test.
            var console = Console.Out;
            try
            {
                ConsoleOutHelper.LogInLog4Net(() => Console.WriteLine("written to the console"), LogManager.GetLogger(repository.Name, "Test"));
            }
            finally
            {
                Console.SetOut(console);
            }

            // The exact match means the logged message must not keep the newline that WriteLine
            // adds.
            Assert.Contains(appender.GetEvents(), e => e.RenderedMessage == "written to the console");
        }
    }
}
