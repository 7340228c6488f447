/*
 * Resolves the agent's settings into static fields that the rest of the agent reads. Each setting
 * comes from an environment variable first, then from ConfigSettings, then from the argument
 * passed in or a built-in default. LoadSettings fills ConfigSettings and then copies the winning
 * values, and the properties only read the fields. The Get methods build endpoint URLs, the gRPC
 * host and port, and log folders from those fields, falling back to Api_url when a specific URL is
 * unset. Until LoadSettings runs, every field holds its type's default.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace CalnoLix
{
    public class ClientSettings
    {
        private static string _name;
        private static string _tags;
        private static string _api_key;
        private static string _api_url;
        private static string _licence_url;
        private static string _licence_api;
        private static string _grpc_url;
        private static int _grpc_port;
        private static int _grpc_backoff_max;
        private static int _client_registration_backoff_max;
        private static double _client_registration_backoff_multiplier;
        private static string _event_snapshot_api;
        private static double _grpc_backoff_multiplier;
        private static string _event_snapshot_url;
        private static string _env_regex;
        private static int _env_max_str_length;
        private static string _log_file_path;
        private static LogLevel _log_level;
        private static int _breakpoint_rate_limit;
        private static string _log_point_file_path;
        private static bool _log_point_to_std_out;
        private static bool _log_on_error;
        private static bool _snapshot_on_error;


        #region Public properties
        public static string Name { get { return _name; } }
        public static string Tags { get { return _tags; } }
        public static string Api_key { get { return _api_key; } }
        public static string Api_url { get { return _api_url; } }
        public static string Licence_url { get { return _licence_url; } }
        public static string Licence_api { get { return _licence_api; } }
        public static string Grpc_url { get { return _grpc_url; } }
        public static int Grpc_port { get { return _grpc_port; } }
        public static int Grpc_backoff_max { get { return _grpc_backoff_max; } }
        public static double Grpc_backoff_multiplier { get { return _grpc_backoff_multiplier; } }
        public static int Client_registration_backoff_max { get { return _client_registration_backoff_max; } }
        public static double Client_registration_backoff_multiplier { get { return _client_registration_backoff_multiplier; } }
        public static string Event_snapshot_api { get { return _event_snapshot_api; } }
        public static string Event_snapshot_url { get { return _event_snapshot_url; } }
        public static string Env_regex { get { return _env_regex; } }
        public static int Env_max_str_length { get { return _env_max_str_length; } }
        public static string Log_file_path { get { return _log_file_path; } }
        public static LogLevel Log_level { get { return _log_level; } }
        public static int Breakpoint_rate_limit { get { return _breakpoint_rate_limit; } }
        public static string Log_point_file_path { get { return _log_point_file_path; } }
        public static bool Log_point_to_std_out { get { return _log_point_to_std_out; } }
        public static bool Log_on_error { get { return _log_on_error; } }
        public static bool Snapshot_on_error { get { return _snapshot_on_error; } }
        #endregion


        #region Public methods

        /// <summary>
        /// The result of LoadConfigSettings is ignored. If config loading fails partway, whatever
        /// ConfigSettings received is still used, and only the outcome of LoadFullSettings is
        /// returned.
        /// </summary>
        public static bool LoadSettings(string api_key, string name, string tags, IConfiguration config = null)
        {

            // Load the settings and then overwrite with the environment variables; the values passed in are the fallback
            ConfigSettings.LoadConfigSettings(config);

            return LoadFullSettings(api_key, name, tags);
        }

        /// <summary>
        /// For string settings only null triggers the fallback, so an environment variable set to
        /// an empty string wins over config. Numeric and boolean settings treat empty as missing. A
        /// value that fails to convert throws, and the catch returns false; fields before that
        /// point are already updated and later ones are unchanged.
        /// </summary>
        private static bool LoadFullSettings(string api_key, string name, string tags)
        {
            try
            {
                _name = Environment.GetEnvironmentVariable("NV_NAME") ?? ConfigSettings.Name ?? name;
                _api_key = Environment.GetEnvironmentVariable("NV_API_KEY") ?? ConfigSettings.Api_key ?? api_key;

                _api_url = Environment.GetEnvironmentVariable("NV_API_URL") ?? ConfigSettings.Api_url ?? "https://api.agent-service.example";

                // There is no built-in default here; when both sources are null, GetLicenceUrl
                // falls back to Api_url.
                _licence_url = Environment.GetEnvironmentVariable("NV_LICENSE_URL") ?? ConfigSettings.Licence_url;
                _licence_api = Environment.GetEnvironmentVariable("NV_LICENSE_API") ?? ConfigSettings.Licence_api ?? "/nvcr/v1/registration/client";
                
                _grpc_url = Environment.GetEnvironmentVariable("NV_GRPC_URL") ?? ConfigSettings.Grpc_url;

                // Zero means no explicit port, so GetGRPCPort derives one from the URL instead.
                _grpc_port = (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NV_GRPC_PORT")) ? ConfigSettings.Grpc_port ?? 0 : Convert.ToInt32(Environment.GetEnvironmentVariable("NV_GRPC_PORT")));
                _grpc_backoff_max = (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NV_GRPC_BACKOFF_MAX")) ? ConfigSettings.Grpc_backoff_max ?? 120 : Convert.ToInt32(Environment.GetEnvironmentVariable("NV_GRPC_BACKOFF_MAX")));
                _grpc_backoff_multiplier = (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NV_GRPC_BACKOFF_MULTIPLIER")) ? ConfigSettings.Grpc_backoff_multiplier ?? 1.2 : Convert.ToDouble(Environment.GetEnvironmentVariable("NV_GRPC_BACKOFF_MULTIPLIER")));
                
                _client_registration_backoff_max = (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NV_CLIENT_REGISTRATION_BACKOFF_MAX")) ? ConfigSettings.Client_registration_backoff_max ?? 120 : Convert.ToInt32(Environment.GetEnvironmentVariable("NV_CLIENT_REGISTRATION_BACKOFF_MAX")));
                _client_registration_backoff_multiplier = (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NV_CLIENT_REGISTRATION_BACKOFF_MULTIPLIER")) ? ConfigSettings.Client_registration_backoff_multiplier ?? 1.2 : Convert.ToDouble(Environment.GetEnvironmentVariable("NV_CLIENT_REGISTRATION_BACKOFF_MULTIPLIER")));

                _event_snapshot_api = Environment.GetEnvironmentVariable("NV_EVENT_SNAPSHOT_API") ?? ConfigSettings.Event_snapshot_api ?? "/context/v2/eventsnapshot";
                _event_snapshot_url = Environment.GetEnvironmentVariable("NV_EVENT_SNAPSHOT_URL") ?? ConfigSettings.Event_snapshot_url;

                _env_regex = Environment.GetEnvironmentVariable("NV_ENV_REGEX") ?? ConfigSettings.Env_regex ?? "(?i).*sudo.*|.*pass.*";
                _env_max_str_length = (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NV_ENV_MAX_STR_LENGTH")) ? ConfigSettings.Env_max_str_length ?? 120 : Convert.ToInt32(Environment.GetEnvironmentVariable("NV_ENV_MAX_STR_LENGTH")));

                _log_file_path = Environment.GetEnvironmentVariable("NV_LOG_FILE_PATH") ?? ConfigSettings.Log_file_path;
                string log_level_string = Environment.GetEnvironmentVariable("NV_LOG_LEVEL") ?? ConfigSettings.Log_level ?? "Information";
                // On an unrecognised name, TryParse writes default(LogLevel) into the field rather
                // than keeping the previous level, and the failure is not reported.
                Enum.TryParse(log_level_string, true, out _log_level);

                // Tags come only from the argument; neither an environment variable nor
                // ConfigSettings.Tags is consulted.
                _tags = tags;

                _breakpoint_rate_limit = (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NV_BP_RATE_LIMIT")) ? ConfigSettings.Breakpoint_rate_limit ?? 100 : Convert.ToInt32(Environment.GetEnvironmentVariable("NV_BP_RATE_LIMIT")));

                _log_point_file_path = Environment.GetEnvironmentVariable("NV_LOG_POINT_FILE_PATH") ?? ConfigSettings.Log_point_file_path;
                // Convert.ToBoolean accepts only the text true or false, in any letter case.
                // Anything else throws and makes LoadFullSettings return false.
                _log_point_to_std_out = (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NV_LOG_POINT_TO_STD_OUT")) ? ConfigSettings.Log_point_to_std_out ?? true : Convert.ToBoolean(Environment.GetEnvironmentVariable("NV_LOG_POINT_TO_STD_OUT")));
 
                _log_on_error = (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NV_LOG_ON_ERROR")) ? ConfigSettings.Log_on_error ?? false : Convert.ToBoolean(Environment.GetEnvironmentVariable("NV_LOG_ON_ERROR")));
                _snapshot_on_error = (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NV_SNAPSHOT_ON_ERROR")) ? ConfigSettings.Snapshot_on_error ?? false : Convert.ToBoolean(Environment.GetEnvironmentVariable("NV_SNAPSHOT_ON_ERROR")));
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses plain concatenation, so the base must not end with a slash when the api path starts
        /// with one. If both URLs are null, only the api path is returned.
        /// </summary>
        public static string GetContextUrl()
        {
            string url = (_event_snapshot_url ?? _api_url);

            return url + _event_snapshot_api;
        }

        /// <summary>
        /// Follows the same rule as GetContextUrl with the licence base and path; the default path
        /// starts with a slash.
        /// </summary>
        public static string GetLicenceUrl()
        {
            string url = (_licence_url ?? _api_url);

            return url + _licence_api;
        }

        /// <summary>
        /// Returns only the host part, dropping scheme, port and path. A null or malformed URL
        /// makes the Uri constructor throw, which is logged and turned into null.
        /// </summary>
        public static string GetGRPCUrl()
        {
            string url = (_grpc_url ?? _api_url);
            try
            {
                return new Uri(url).Host;
            }
            catch (Exception ex)
            {
                CalnoLix.Logging.LogMessage(LogLevel.Error, "Error getting GRPC Url!", ex.Message, ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// An explicit non-zero port wins. Otherwise Uri.Port gives the scheme's default for known
        /// schemes such as https, and -1 for schemes without one. That -1 is mapped to 443 for
        /// https and 80 for anything else, and an unparsable URL gives 443.
        /// </summary>
        public static int GetGRPCPort()
        {
            if (_grpc_port != 0)
                return _grpc_port;

            string url = (_grpc_url ?? _api_url);
            int port = 0;

            try
            {
                Uri u = new Uri(url);
                port = (u.Port);
                if (port == -1)
                {
                    string schema = u.Scheme;
                    if (schema.Equals("https", StringComparison.OrdinalIgnoreCase))
                        port = 443;
                    else
                        port = 80;
                }
            }
            catch(Exception ex)
            {
                CalnoLix.Logging.LogMessage(LogLevel.Error, "Error getting GRPC Port!", ex.Message, ex.StackTrace);
                port = 443;
            }

            return port;
        }

        /// <summary>
        /// The path is computed once and stored in the field, so later calls return the same value.
        /// The default is a logs folder beside the folder holding the agent assembly, joined with a
        /// backslash. When no directory is found, the result is "\logs" alone.
        /// </summary>
        public static string GetLogPath()
        {
            if (string.IsNullOrEmpty(_log_file_path))
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var info = new DirectoryInfo(path);
                    path = info.Parent.FullName;
                }
                _log_file_path = path + @"\logs";
            }
            return _log_file_path;
        }

        /// <summary>
        /// Uses the same resolution as GetLogPath, but builds a logPoints folder and caches it in
        /// the log point field.
        /// </summary>
        public static string GetLogPointPath()
        {
            if (string.IsNullOrEmpty(_log_point_file_path))
            {
                string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var info = new DirectoryInfo(path);
                    path = info.Parent.FullName;
                }
                _log_point_file_path = path + @"\logPoints";
            }
            return _log_point_file_path;
        }

        #endregion

    }
}
