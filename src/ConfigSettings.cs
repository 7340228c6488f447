/*
 * Holds the values read from the application's own configuration as nullable statics, where null
 * means the key was absent or empty so that ClientSettings can fall back to its next source.
 * LoadConfigSettings picks one source: the classic ConfigurationManager appSettings when no
 * IConfiguration is passed, or the AppSettings section of the given IConfiguration otherwise. Both
 * loaders read the same key names, each matching its property name, and assign every property
 * except Tags. Values persist between calls and are reassigned by each load up to any failing key.
 */
using System;
using System.Configuration;
using Microsoft.Extensions.Configuration;

namespace CalnoLix
{
    public class ConfigSettings
    {
        #region Properties
        public static string Name { get; set; }
        /// <summary>
        /// Neither loader assigns this property, so it keeps whatever a caller sets.
        /// </summary>
        public static string Tags { get; set; }
        public static string Api_key { get; set; }
        public static string Api_url { get; set; }
        public static string Licence_url { get; set; }
        public static string Licence_api { get; set; }
        public static string Grpc_url { get; set; }
        /// <summary>
        /// Nullable so that a missing key, stored as null, can be told apart from a configured
        /// zero.
        /// </summary>
        public static int? Grpc_port { get; set; }
        public static int? Grpc_backoff_max { get; set; }
        public static int? Client_registration_backoff_max { get; set; }
        public static double? Client_registration_backoff_multiplier { get; set; }
        public static string Event_snapshot_api { get; set; }
        public static double? Grpc_backoff_multiplier { get; set; }
        public static string Event_snapshot_url { get; set; }
        public static string Env_regex { get; set; }
        public static int? Env_max_str_length { get; set; }
        public static string Log_file_path { get; set; }
        public static string Log_level { get; set; }
        public static int? Breakpoint_rate_limit { get; set; }
        public static string Log_point_file_path { get; set; }
        public static bool? Log_point_to_std_out { get; set; }
        public static bool? Log_on_error { get; set; }
        public static bool? Snapshot_on_error { get; set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Returns true only if the chosen loader converted every key without throwing. A false
        /// result can leave the properties read before the failing key already updated.
        /// </summary>
        public static bool LoadConfigSettings(IConfiguration config = null)
        {
            bool retVal = false;

            // Just load the settings from the application
            if (config == null)
            {
                retVal = LoadConfigurationManagerAppSettings();
            }
            else
            {
                retVal = LoadAppSettingsJson(config);
            }

            return retVal;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reads from the running application's config file, and a missing key leaves the property
        /// null. Numeric and boolean keys are converted only when non-empty. A bad value, such as
        /// "abc" for Grpc_port, throws FormatException, which the bare catch turns into false.
        /// </summary>
        private static bool LoadConfigurationManagerAppSettings()
        {
            try
            {
                Name = ConfigurationManager.AppSettings["Name"];
                Api_key = ConfigurationManager.AppSettings["Api_key"];

                Api_url = ConfigurationManager.AppSettings["Api_url"];

                Licence_url = ConfigurationManager.AppSettings["Licence_url"];
                Licence_api = ConfigurationManager.AppSettings["Licence_api"];

                Grpc_url = ConfigurationManager.AppSettings["Grpc_url"];
                // For example, "50051" becomes 50051, and an empty or missing key becomes null.
                Grpc_port = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Grpc_port"]) ? null : (int?)Convert.ToInt32(ConfigurationManager.AppSettings["Grpc_port"]));
                Grpc_backoff_max = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Grpc_backoff_max"]) ? null : (int?)Convert.ToInt32(ConfigurationManager.AppSettings["Grpc_backoff_max"]));                
                Grpc_backoff_multiplier = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Grpc_backoff_multiplier"]) ? null : (double?)Convert.ToDouble(ConfigurationManager.AppSettings["Grpc_backoff_multiplier"]));

                Client_registration_backoff_max = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Client_registration_backoff_max"]) ? null : (int?)Convert.ToInt32(ConfigurationManager.AppSettings["Client_registration_backoff_max"]));
                Client_registration_backoff_multiplier = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Client_registration_backoff_multiplier"]) ? null : (double?)Convert.ToDouble(ConfigurationManager.AppSettings["Client_registration_backoff_multiplier"]));

                Event_snapshot_api = ConfigurationManager.AppSettings["Event_snapshot_api"];
                Event_snapshot_url = ConfigurationManager.AppSettings["Event_snapshot_url"];

                Env_regex = ConfigurationManager.AppSettings["Env_regex"];
                Env_max_str_length = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Env_max_str_length"]) ? null : (int?)Convert.ToInt32(ConfigurationManager.AppSettings["Env_max_str_length"]));

                Log_file_path = ConfigurationManager.AppSettings["Log_file_path"];
                Log_level = ConfigurationManager.AppSettings["Log_level"];

                Breakpoint_rate_limit = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Breakpoint_rate_limit"]) ? null : (int?)Convert.ToInt32(ConfigurationManager.AppSettings["Breakpoint_rate_limit"]));

                Log_point_file_path = ConfigurationManager.AppSettings["Log_point_file_path"];
                // Convert.ToBoolean accepts only the text true or false, in any letter case.
                Log_point_to_std_out = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Log_point_to_std_out"]) ? null : (bool?)Convert.ToBoolean(ConfigurationManager.AppSettings["Log_point_to_std_out"]));

                Log_on_error = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Log_on_error"]) ? null : (bool?)Convert.ToBoolean(ConfigurationManager.AppSettings["Log_on_error"]));
                Snapshot_on_error = (string.IsNullOrEmpty(ConfigurationManager.AppSettings["Snapshot_on_error"]) ? null : (bool?)Convert.ToBoolean(ConfigurationManager.AppSettings["Snapshot_on_error"]));
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each key is looked up as AppSettings:&lt;name&gt;. GetSection returns an empty section
        /// rather than null when a key is absent, so its Value is null and the property stays null.
        /// The conversion and failure rules are the same as in the ConfigurationManager loader.
        /// </summary>
        private static bool LoadAppSettingsJson(IConfiguration config)
        {
            try
            {
                Name = config.GetSection("AppSettings").GetSection("Name").Value;
                Api_key = config.GetSection("AppSettings").GetSection("Api_key").Value;

                Api_url = config.GetSection("AppSettings").GetSection("Api_url").Value;

                Licence_url = config.GetSection("AppSettings").GetSection("Licence_url").Value;
                Licence_api = config.GetSection("AppSettings").GetSection("Licence_api").Value;

                Grpc_url = config.GetSection("AppSettings").GetSection("Grpc_url").Value;
                // Each numeric key is read twice, once to test for empty and once to convert.
                Grpc_port = (string.IsNullOrEmpty(config.GetSection("AppSettings").GetSection("Grpc_port").Value) ? null : (int?)Convert.ToInt32(config.GetSection("AppSettings").GetSection("Grpc_port").Value));
                Grpc_backoff_max = (string.IsNullOrEmpty(config.GetSection("AppSettings").GetSection("Grpc_backoff_max").Value) ? null : (int?)Convert.ToInt32(config.GetSection("AppSettings").GetSection("Grpc_backoff_max").Value));
                Grpc_backoff_multiplier = (string.IsNullOrEmpty(config.GetSection("AppSettings").GetSection("Grpc_backoff_multiplier").Value) ? null : (double?)Convert.ToDouble(config.GetSection("AppSettings").GetSection("Grpc_backoff_multiplier").Value));

                Client_registration_backoff_max = (string.IsNullOrEmpty(config.GetSection("AppSettings").GetSection("Client_registration_backoff_max").Value) ? null : (int?)Convert.ToInt32(config.GetSection("AppSettings").GetSection("Client_registration_backoff_max").Value));
                Client_registration_backoff_multiplier = (string.IsNullOrEmpty(config.GetSection("AppSettings").GetSection("Client_registration_backoff_multiplier").Value) ? null : (double?)Convert.ToDouble(config.GetSection("AppSettings").GetSection("Client_registration_backoff_multiplier").Value));

                Event_snapshot_api = config.GetSection("AppSettings").GetSection("Event_snapshot_api").Value;
                Event_snapshot_url = config.GetSection("AppSettings").GetSection("Event_snapshot_url").Value;

                Env_regex = config.GetSection("AppSettings").GetSection("Env_regex").Value;
                Env_max_str_length = (string.IsNullOrEmpty(config.GetSection("AppSettings").GetSection("Env_max_str_length").Value) ? null : (int?)Convert.ToInt32(config.GetSection("AppSettings").GetSection("Env_max_str_length").Value));

                Log_file_path = config.GetSection("AppSettings").GetSection("Log_file_path").Value;
                Log_level = config.GetSection("AppSettings").GetSection("Log_level").Value;

                Breakpoint_rate_limit = (string.IsNullOrEmpty(config.GetSection("AppSettings").GetSection("Breakpoint_rate_limit").Value) ? null : (int?)Convert.ToInt32(config.GetSection("AppSettings").GetSection("Breakpoint_rate_limit").Value));

                Log_point_file_path = config.GetSection("AppSettings").GetSection("Log_point_file_path").Value;
                Log_point_to_std_out = (string.IsNullOrEmpty(config.GetSection("AppSettings").GetSection("Log_point_to_std_out").Value) ? null : (bool?)Convert.ToBoolean(config.GetSection("AppSettings").GetSection("Log_point_to_std_out").Value));

                Log_on_error = (string.IsNullOrEmpty(config.GetSection("AppSettings").GetSection("Log_on_error").Value) ? null : (bool?)Convert.ToBoolean(config.GetSection("AppSettings").GetSection("Log_on_error").Value));
                // This is the last key read, so a conversion failure anywhere earlier leaves this
                // and every later property at its previous value.
                Snapshot_on_error = (string.IsNullOrEmpty(config.GetSection("AppSettings").GetSection("Snapshot_on_error").Value) ? null : (bool?)Convert.ToBoolean(config.GetSection("AppSettings").GetSection("Snapshot_on_error").Value));
            }
            catch
            {
                return false;
            }
            return true;
        }

        #endregion
    }
}
