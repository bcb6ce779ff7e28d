/*
 * Checks that the application's configuration file exists and that its settings can be read, and
 * rewrites the file with built-in defaults when either check fails. CheckConfig does the check: a
 * missing file is restored before any setting is read, and a note is added to the returned text. A
 * read that throws leads to a restore followed by an application restart. RestoreConfig can also
 * be called alone; it overwrites the file with a fixed XML document holding user-scoped and
 * application-scoped default values.
 */
using System;
using System.IO;

namespace Garvifen.Terminal.Watchdog.Helpers
{
    public static class ConfigHelper
    {
        /// <summary>
        /// Returns an empty string when the file exists and its settings load. Returns a note when
        /// the file had to be recreated. Callers can log or show a non-empty result.
        /// </summary>
        public static string CheckConfig()
        {
            // Uses the same AppDomain configuration file that RestoreConfig falls back to when it
            // gets no path.
            var configFilePath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var comment = string.Empty;

            try
            {
                if (!File.Exists(configFilePath))
                {
                    // The defaults are written before the setting read below, so that read runs
                    // against the newly created file rather than failing on a missing one.
                    RestoreConfig(configFilePath);
                    comment += "Відновлюємо конфіг до default бо файлу не існує. ";
                }

                // The value is discarded. Reading a setting through Main.Default is done only so
                // that a file that cannot be loaded throws inside this try block.
                _ = Main.Default.KioskApiUrls;
            }
            catch (Exception)
            {
                // Any exception from the try block leads here, including one thrown by
                // RestoreConfig on the missing-file path. If this second write also throws, the
                // exception leaves CheckConfig.
                RestoreConfig(configFilePath);

                // A restart lets the settings be read again by a fresh process from the rewritten
                // file.
                Program.RestartApplication();
            }

            return comment;
        }

        /// <summary>
        /// A null path falls back to the current AppDomain's configuration file. File.WriteAllText
        /// replaces any existing content completely, so user values already in the file are lost.
        /// </summary>
        public static void RestoreConfig(string configFilePath = null)
        {
            configFilePath = configFilePath ?? AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // Each section name declared under configSections must match an element of the same
            // name under userSettings or applicationSettings. KioskApiUrls is one
            // semicolon-separated string, the form that APIClient splits. XToken is written empty,
            // and the timeouts are hh:mm:ss time spans.
            File.WriteAllText(configFilePath, @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
    <configSections>
        <sectionGroup name=""userSettings"" type=""System.Configuration.UserSettingsGroup, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"">
            <section name=""Garvifen.Terminal.Watchdog.Config"" type=""System.Configuration.ClientSettingsSection, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" allowExeDefinition=""MachineToLocalUser"" requirePermission=""false""/>
            <section name=""Garvifen.Terminal.Watchdog.Main"" type=""System.Configuration.ClientSettingsSection, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" allowExeDefinition=""MachineToLocalUser"" requirePermission=""false""/>
        </sectionGroup>
        <sectionGroup name=""applicationSettings"" type=""System.Configuration.ApplicationSettingsGroup, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"">
            <section name=""Garvifen.Terminal.Watchdog.Config"" type=""System.Configuration.ClientSettingsSection, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"" requirePermission=""false""/>
        </sectionGroup>
    </configSections>
    <userSettings>
        <Garvifen.Terminal.Watchdog.Config>
            <setting name=""LastUpdate"" serializeAs=""String"">
                <value>1987-10-22</value>
            </setting>
            <setting name=""NoRespondingTimeOut"" serializeAs=""String"">
                <value>00:05:00</value>
            </setting>
        </Garvifen.Terminal.Watchdog.Config>
        <Garvifen.Terminal.Watchdog.Main>
            <setting name=""ReportWindowCaption"" serializeAs=""String"">
                <value>Garvifen.Terminal.Dispatcher</value>
            </setting>
            <setting name=""DontSendButtonCaption"" serializeAs=""String"">
                <value>&amp;Don't Send</value>
            </setting>
            <setting name=""MutexName"" serializeAs=""String"">
                <value>Dispatcher</value>
            </setting>
            <setting name=""ExePath"" serializeAs=""String"">
                <value>C:\garvifen\trunk\Terminal\Dispatcher\bin\Debug\Dispatcher.exe</value>
            </setting>
            <setting name=""ClickOnceDispatcher"" serializeAs=""String"">
                <value>True</value>
            </setting>
            <setting name=""PublisherName"" serializeAs=""String"">
                <value>ZENRILIO</value>
            </setting>
            <setting name=""ProductName"" serializeAs=""String"">
                <value>Dispatcher</value>
            </setting>
            <setting name=""ProductNameWD"" serializeAs=""String"">
                <value>Watchdog</value>
            </setting>
            <setting name=""Delay"" serializeAs=""String"">
                <value>1000</value>
            </setting>
            <setting name=""ClickOnceDelay"" serializeAs=""String"">
                <value>5000</value>
            </setting>
            <setting name=""CommandsDelay"" serializeAs=""String"">
                <value>10</value>
            </setting>
            <setting name=""KioskApiUrls"" serializeAs=""String"">
                <value>https://api.paygate.example:8443/api/;http://api.paygate.example:8088/api;https://api.kioskhub.example:8443/api;http://api.kioskhub.example:8088/api;http://203.0.113.10:8088/api;https://api1.kioskhub.example:9143/api;http://api1.kioskhub.example:9180/api;https://api2.kioskhub.example:9243/api;</value>
            </setting>
            <setting name=""XToken"" serializeAs=""String"">
                <value />
            </setting>
            <setting name=""ErrorWindowDelay"" serializeAs=""String"">
                <value>180000</value>
            </setting>
        </Garvifen.Terminal.Watchdog.Main>
    </userSettings>
    <applicationSettings>
        <Garvifen.Terminal.Watchdog.Config>
            <setting name=""NoMutexTimeOut"" serializeAs=""String"">
                <value>00:05:00</value>
            </setting>
            <setting name=""UpdatePeriod"" serializeAs=""String"">
                <value>23:59:59</value>
            </setting>
            <setting name=""UpdateRetryTimeout"" serializeAs=""String"">
                <value>00:30:00</value>
            </setting>
            <setting name=""PausedTimeOut"" serializeAs=""String"">
                <value>00:30:00</value>
            </setting>
        </Garvifen.Terminal.Watchdog.Config>
    </applicationSettings>
<startup><supportedRuntime version=""v2.0.50727""/></startup></configuration>
");
        }
    }
}
