using System;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;


namespace CalnoLix
{
    public class NV
    {
        private static bool iHaveBeenCalled = false;

        public static string SessionId { get; set; }

        /// <summary>
        /// Only the first call has any effect; later calls return at once, whatever arguments they
        /// pass.
        /// </summary>
        public static void Start(string api_key = null, string name = null, string tags = null, IConfiguration config = null) {

			if (iHaveBeenCalled) return;
			iHaveBeenCalled = true;
			// Runs startup on a dedicated thread and blocks it on Wait so settings load and
			// registration happen off the caller's thread.
			var t = new Thread(() => StartThread(api_key,name,tags,config).Wait());
			t.Start();
        }

        public static async Task StartThread(string api_key = null, string name = null, string tags = null, IConfiguration config = null)
        {
            //read from config file etc
            bool settingsLoaded = ClientSettings.LoadSettings(api_key, name, tags, config);
            //return if error.
            if (!settingsLoaded) return;

            //collect registration and send a request to create a session
            var cr = new ClientRegistration();

            if (cr != null)
            {
				await cr.FillClientRegistration();
				ClientRegistrationService service = new ClientRegistrationService();
                // The session id must be set before GrpcConnection is built, because its default
                // constructor reads NV.SessionId.
                SessionId = await service.ProcessClientRegistrationDocument(cr);

				//start the grpc connection in case the service is still there
				var connection = new GrpcConnection();
				connection.Connect();
			}

        }

        //this is so the console app exits.
        public static void TaskProducer()
        {
            // Blocks until the queue is marked complete; taken items are discarded, the loop only
            // keeps the process alive.
            while (!AsyncQueue.taskQueue.IsCompleted)
            {
                // Blocks if  taskQueue.Count == 0
                if (AsyncQueue.taskQueue.TryTake(out var item, Timeout.Infinite))
                {
                }
            }
        }
    }
}
