/*
 * Collects the process's environment variables into a dictionary and returns it as an already
 * completed task. Names matching ClientSettings.Env_regex are left out and null values are
 * dropped. Any failure is logged and whatever was gathered so far is returned.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CalnoLix
{
    public class EnvironmentVariables
    {
        /// <summary>
        /// Captures Environment variables from the project
        /// </summary>
        /// <returns></returns>
        public static Task<Dictionary<object, object>> GetVariables()
        {
            var vars = new Dictionary<object, object>();
            try
            {
                IDictionary environmentVariables = Environment.GetEnvironmentVariables();

                // A null or invalid pattern throws here, so the result is then empty.
                Regex reg = new Regex(ClientSettings.Env_regex);

                foreach (DictionaryEntry de in environmentVariables)
                {
                    var skip = false;
                    if (reg != null && reg.IsMatch(de.Key.ToString()))
                        skip = true;
                    if (!skip)
                    {
                        if (de.Value != null)
                        {
                            // With a limit of 10, a 25-character value keeps its first 10
                            // characters; a limit of 0 keeps every value whole, stored as its
                            // original object.
                            if (ClientSettings.Env_max_str_length != 0 && de.Value.ToString().Length > ClientSettings.Env_max_str_length)
                                vars.Add(de.Key, de.Value.ToString().Substring(0, ClientSettings.Env_max_str_length));
                            else
                                vars.Add(de.Key, de.Value);
                        }
                            
                    }
                        
                }
            }
            catch (Exception ex)
            {
                Logging.LogMessage(LogLevel.Warning, "Cannot process ENV", ex.Message, ex.StackTrace);
            }
            return Task.FromResult(vars);
        }
    }
}
