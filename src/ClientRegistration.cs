/*
 * Builds the registration payload the agent sends to the server. It fills one ClientRegistration
 * with a fresh id, the configured key, name and tags, host network details, runtime and OS
 * information, the process environment and the version of the assembly that defines NV. It reads
 * ClientSettings, so ClientSettings.LoadSettings must have run first or those values stay null.
 * ClientRegistrationService then posts the filled object.
 */
using System;
using CalnoLix;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Collections;
using System.Threading.Tasks;

namespace CalnoLix
{
    #region public classes

    public class ClientRegistration
    {
        #region Public properties
        public string UID { get; set; }
        public string Api_key { get; set; }
        public DocumentInstance Instance { get; set; }
        public NetworkConnection Network { get; set; }
        public Language Language { get; set; }
        public IDictionary Env { get; set; }
        public OperatingSystem OS { get; set; }
        public AgentMetadata Product { get; set; }
        public string Tag { get; set; }
        #endregion

        /// <summary>
        /// Any exception is logged and swallowed. Properties assigned before the failing step keep
        /// their new values and later ones stay as they were, so a caller cannot tell from the
        /// returned task whether filling succeeded.
        /// </summary>
        public async Task FillClientRegistration()
        {
            try
            {
                // Read once so that Instance.Start_ts and OS.Time carry the same value, both
                // converted to milliseconds; for example 12.5 seconds becomes 12500.
                double uptimeInSec = CalnoLix.Helpers.GetSystemUpTime();

                // A new GUID is made on each call, so filling twice gives a different UID.
                UID = Guid.NewGuid().ToString();

                Api_key = ClientSettings.Api_key;

                Instance = new DocumentInstance()
                {
                    Name = ClientSettings.Name,
                    Start_ts = Convert.ToInt64(uptimeInSec * 1000)
                };

                Network = new NetworkConnection()
                {
                    Hostname = Dns.GetHostName(),
                    Address = NetworkConnection.GetLocalIPAddress()
                };

                Language = new Language()
                {
                    Type = "dot_net",
                    Version = Environment.Version.ToString(),
                    Name = ".NET " + Environment.Version.ToString()
                };

                Env = await CalnoLix.EnvironmentVariables.GetVariables();

                // Arch reflects the bitness of this process, not of the OS, so a 32-bit process on
                // a 64-bit system reports 32.
                OS = new OperatingSystem()
                {
                    Name = OperatingSystem.GetOSFullName(),
                    Version = Environment.OSVersion.Version.ToString(),
                    Arch = (Environment.Is64BitProcess) ? 64 : 32,
                    Lang = CultureInfo.InstalledUICulture.DisplayName,
                    Locale = CultureInfo.InstalledUICulture.Name,
                    Timezone = TimeZoneInfo.Local.StandardName,
                    Time = Convert.ToInt64(uptimeInSec * 1000),
                };

                // Every version part comes from the assembly that defines NV, and its Build
                // component is reported as Micro_version.
                Product = new AgentMetadata()
                {
                    Build = "",
                    Version = typeof(NV).Assembly.GetName().Version.ToString(),
                    Micro_version = typeof(NV).Assembly.GetName().Version.Build,
                    Minor_version = typeof(NV).Assembly.GetName().Version.Minor,
                    Major_version = typeof(NV).Assembly.GetName().Version.Major,
                    Name = "calnolix dot.net - Agent",
                    Path = typeof(NV).Assembly.Location
                };

                Tag = ClientSettings.Tags;
            }
            catch (Exception ex)
            {
                CalnoLix.Logging.LogMessage(LogLevel.Error, "Filling client registration failed!", ex.Message, ex.StackTrace);
            }
        }
    }
    #endregion
}
