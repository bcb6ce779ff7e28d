namespace Garvifen.Terminal.Watchdog.Consts
{
    using System;

    public static class Config
    {
        /// <summary>
        /// Built-in fallback written back when the configuration file is lost. The section names
        /// must match the settings classes Garvifen.Terminal.Watchdog.Config and
        /// Garvifen.Terminal.Watchdog.Main, or the restored values are ignored. Time spans use
        /// hh:mm:ss, so NoRespondingTimeOut 00:05:00 is five minutes and UpdatePeriod 23:59:59 is
        /// one second short of a day. Delay, ClickOnceDelay and ErrorWindowDelay are plain numbers;
        /// ErrorWindowDelay 180000 is three minutes if read as milliseconds. KioskApiUrls is one
        /// string split on semicolons, and its trailing semicolon yields an empty last entry. The
        /// ampersand in DontSendButtonCaption is escaped as &amp;amp; for XML and marks an access
        /// key in the window caption, so it must stay to match the button text.
        /// </summary>
        public const String ConfigBack = @"<?xml version=""1.0"" encoding=""utf-8""?>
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
                <value>SAMPLEPUBLISHER</value>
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
                <value>https://api.paygate.example:8443/api/;http://api.paygate.example:8088/api;https://api.kioskpay.example:8443/api;http://api.kioskpay.example:8088/api;http://203.0.113.10:8088/api;https://api1.kioskpay.example:9143/api;http://api1.kioskpay.example:9180/api;https://api2.kioskpay.example:9243/api;</value>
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
";
    }
}
