/*
 * Static helpers with no shared state, so each can be called on its own and in any order. They
 * cover JSON handling (reading a token's child with a fallback, and serializing an object through
 * LowercaseContractResolver before an HTTP POST with basic authentication), retry backoff
 * arithmetic, URL and type checks, and a timer-derived seconds value whose failure is logged
 * through Logging instead of thrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http.Headers;

namespace CalnoLix
{
	public static class Helpers
	{
		public static string NullIfEmpty(string value)
		{
			// Folds both null and "" into null, so callers need to test for only one absent value.
			return string.IsNullOrEmpty(value) ? null : value;
		}

		public static string CoalesceJTokenValue(this JToken jToken, string key, string coalesceTo = "")
		{
			// Falls back to coalesceTo when the token is null, has no children (a bare JValue also
			// has none), or lacks key. Otherwise it uses the child's ToString, so a string child
			// comes back without JSON quotes.
			return (jToken != null) && jToken.HasValues 
				&& (jToken[key] != null) ? jToken[key].ToString() : coalesceTo;
		}

		/// <summary>
		/// Delay grows as (2^attempt - 1) * 0.5 * multiplier, capped at maxDelayInSeconds;
		/// e.g. attempt 3, multiplier 100 gives 7 * 0.5 * 100 = 350.
		/// </summary>
		public static int GetBackoff(int attempt, long maxDelayInSeconds, double multiplier)
		{
			// Math.Round uses banker's rounding, so attempt 1 with multiplier 1 gives 0.5, which
			// rounds to 0. Attempt 10 with multiplier 1 and a cap of 60 gives 511.5, which is
			// capped to 60.
			double val = Math.Round(Math.Min((Math.Pow(2, attempt) - 1) * 0.5 * multiplier, maxDelayInSeconds));
			return Convert.ToInt32(val);
		}


		public static bool UrlChecker(string url)
		{
			// UriKind.Absolute rejects relative text such as "/api", but it accepts any scheme,
			// not only http or https.
			var result = Uri.TryCreate(url, UriKind.Absolute, out var uriResult);

			if (result == true && uriResult != null)
				return true;
			return false;
		}

		public static async Task<HttpResponseMessage> PostJsonObject(object obj, string url, string username, string password)
		{
			JsonSerializerSettings serializerSettings = new JsonSerializerSettings
			{
				ContractResolver = new LowercaseContractResolver()
			};
			var jsonString = JsonConvert.SerializeObject(obj, Formatting.Indented, serializerSettings);
			// The client is disposed when the method returns. Disposal happens after PostAsync has
			// been awaited, so the caller receives a completed response and owns disposing it.
			using (HttpClient _httpClient = new HttpClient())
			{
				//build basic auth header
				_httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(
						System.Text.ASCIIEncoding.ASCII.GetBytes(string.Format("{0}:{1}", username, password))));
				//post request
				using (StringContent content = new StringContent(jsonString, Encoding.UTF8, "application/json"))
				{
					return await _httpClient.PostAsync(url, content);
				}
			}
		}

		public static bool IsSimpleType(Type type)
		{
			// Example: int? passes through the Nullable branch by recursing on int, and an enum
			// passes through IsEnum. A reference type such as Uri fails every test and returns
			// false.
			return
				type.IsPrimitive ||
				new Type[] {
			typeof(String),
			typeof(Decimal),
			typeof(DateTime),
			typeof(DateTimeOffset),
			typeof(TimeSpan),
			typeof(Guid)
				}.Contains(type) ||
				type.IsEnum ||
				Convert.GetTypeCode(type) != TypeCode.Object ||
				(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) && IsSimpleType(type.GetGenericArguments()[0]));
		}

		public static double GetSystemUpTime()
		{
			double tickCount;
			try
			{
				Stopwatch sw = Stopwatch.StartNew();

				long t = Stopwatch.GetTimestamp();
				// Converts the raw tick count to seconds. For example, 5,000,000,000 ticks at a
				// Frequency of 10,000,000 gives 500 seconds.
				double ts = (double)t / Stopwatch.Frequency;

				// Subtracting the stopwatch's own elapsed time backs the reading out to the moment
				// the method started.
				TimeSpan res = TimeSpan.FromSeconds(ts).Subtract(sw.Elapsed);
				tickCount = res.TotalSeconds;
			}
            catch (Exception ex)
            {
				// A failure yields 0 instead of an exception, so callers should read 0 as "no
				// value".
				tickCount = 0;
				Logging.LogMessage(LogLevel.Error, "GetUpTime failed!", ex.Message, ex.StackTrace);
			}
			
			return tickCount;
		}
	}
}
