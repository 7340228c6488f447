/*
 * Posts a filled ClientRegistration to the licence URL and retries until a response yields a
 * non-empty session id, which it returns. Failed posts, error status codes and unparsable bodies
 * are all logged inside the loop. Each failure is followed by a backoff delay computed from the
 * attempt count and the client registration backoff settings.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalnoLix
{
    #region Public Client Registration classes

    public class ClientRegistrationService
    {
        /// <summary>
        /// Returns null at once for a null document. Otherwise the loop has no attempt cap, so the
        /// task completes only after a session id arrives.
        /// </summary>
        public async Task<string> ProcessClientRegistrationDocument(ClientRegistration cr)
        {
            string sessionId = null;

            if (cr != null)
            {
                int cnt = 0;

                while (string.IsNullOrEmpty(sessionId))
                {
                    cnt++;

                    try
                    {
                        Logging.LogMessage(LogLevel.Information, ClientSettings.GetLicenceUrl());
                        HttpResponseMessage result = await CalnoLix.Helpers.PostJsonObject(cr, ClientSettings.GetLicenceUrl(), cr.UID, cr.Api_key);

                        if (result != null && result.IsSuccessStatusCode)
                        {
                            sessionId = await GetSessionIdFromResponse(result);
                        }
                        else
                        {
                            // Turns a non-success status into an exception so that it shares the
                            // logging and backoff path with transport errors.
                            throw new Exception(string.Format("Failed to POST client registration document data. Status Code: {0}", result.StatusCode));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.LogMessage(LogLevel.Error, ex.Message, "", ex.StackTrace);
                    }

                    if (string.IsNullOrEmpty(sessionId))
                    {
                        // cnt is 1 after the first failed attempt. The result is taken as seconds,
                        // and zero or less means the next attempt starts immediately.
                        int delay = Helpers.GetBackoff(cnt, ClientSettings.Client_registration_backoff_max, ClientSettings.Client_registration_backoff_multiplier);
                        if (delay > 0)
                        {
                            Logging.LogMessage(LogLevel.Information, string.Format("backing off {0}s", delay));
                            await Task.Delay(delay * 1000);
                        }
                    }
                }

                Logging.LogMessage(LogLevel.Debug, string.Format("sessionId = {0}", sessionId));
            }

            return sessionId;
        }

        /// <summary>
        /// An empty body gives null, and JSON that is not an object makes JObject.Parse throw,
        /// which the caller's catch logs. An empty session value also counts as a failure in the
        /// caller's loop.
        /// </summary>
        private async Task<string> GetSessionIdFromResponse(HttpResponseMessage result)
        {
            string sessionId = null;

            string json = await result.Content.ReadAsStringAsync();

            if (!string.IsNullOrEmpty(json))
            {

                JObject jResponse = JObject.Parse(json);
                if (jResponse != null)
                {
                    sessionId = CalnoLix.Helpers.CoalesceJTokenValue(jResponse, "session", "");
                }
            }

            return sessionId;
        }
    }
    #endregion
}
