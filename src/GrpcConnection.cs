/*
 * Keeps a streaming gRPC link to the breakpoint service and turns each streamed response into
 * Breakpoint objects for patching. Connect checks the session id, URL and port, opens an SSL
 * channel and starts a background watcher of the channel's state. When the channel becomes Ready
 * or Idle, the watcher opens the stream with a Basic authorization header. Each response then
 * prunes the fire-count registry and hands the new list on. When the stream ends or fails, other
 * than by client cancellation, Reconnect waits for a backoff based on cnt and goes back into the
 * state handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Grpc.Core;
using Calnolix.GrpcApi;

namespace CalnoLix
{
	public class GrpcConnection
	{
		readonly string _sessionId;
		Channel channel;
        /// <summary>
        /// Counts reconnect attempts since the last response was received and sets the backoff
        /// length. It is reset to 0 on every response.
        /// </summary>
        private int cnt = 0;

		/// <summary>
		/// Reads NV.SessionId at construction, so it must already be set. Otherwise Connect returns
		/// false.
		/// </summary>
		public GrpcConnection()
		{
			_sessionId = NV.SessionId;
		}

		public GrpcConnection(string sessionId)
		{
			_sessionId = sessionId;
		}


		/// <summary>
		/// Returns true once the channel object exists and the state watcher has been started, not
		/// once the channel is actually connected.
		/// </summary>
		public bool Connect()
		{
			if (string.IsNullOrEmpty(_sessionId)) {
				Logging.LogMessage(LogLevel.Trace, "Cannot connect yet, sessionId == null");
				return false;
			}

            var grpcUrl = ClientSettings.GetGRPCUrl();
			var grpcPort = ClientSettings.GetGRPCPort();

			if (string.IsNullOrEmpty(grpcUrl)) {                
				Logging.LogMessage(LogLevel.Trace, "Cannot connect yet, grpc url == null");
				return false;
			}

			// A port of 0 is treated as not configured.
			if (grpcPort == 0)
			{
				Logging.LogMessage(LogLevel.Trace, "Cannot connect yet, grpc port == null");
				return false;
			}

			Logging.LogMessage(LogLevel.Information, string.Format("Connect to url:{0}, port:{1}", grpcUrl, grpcPort.ToString()));

			try {
                channel = new Channel(grpcUrl,grpcPort, new SslCredentials());
                // The watcher is not awaited. It starts by waiting for a change away from
                // Connecting.
                Task.Run(() => MonitorChannelStateAsync(ChannelState.Connecting));
			}

			catch (Exception err)
			{
				Logging.LogMessage(LogLevel.Error, "Creation of GRPC Channel failed!", err.Message, err.StackTrace);
                return false;
			}
            return true;
		}


        private async Task MonitorChannelStateAsync(ChannelState state)
        {
            if (channel != null)
            {
                // Loops until the channel is shut down; TryWaitForStateChangedAsync with no
                // deadline returns only once the state differs from the one passed, which is
                // the state last seen after each change is handled.
                while (channel.State != ChannelState.Shutdown)
                {
                    if (await channel.TryWaitForStateChangedAsync(state).ConfigureAwait(false))
                    {
                        await OnChannelStateChanged(state);
                        state = channel.State;
                    }
                }
            }
        }

        /// <summary>
        /// InitStream is awaited here, so the calling watcher loop stays paused for as long as the
        /// stream runs, including any reconnects. Any state other than Ready or Idle starts a
        /// nested watch from that state.
        /// </summary>
        private async Task OnChannelStateChanged(ChannelState lastState)
        {
            ChannelState currentState = channel.State;
            Logging.LogMessage(LogLevel.Debug, string.Format("Channel state change! Last state: {0}; Current state: {1}", lastState.ToString(), currentState.ToString()));
            // ready to process!
            if (currentState == ChannelState.Ready || currentState == ChannelState.Idle)
                await InitStream();
            else
                await MonitorChannelStateAsync(currentState);
        }

		public async Task InitStream()
		{
            Logging.LogMessage(LogLevel.Debug, string.Format("Init stream with sessionId = {0}", _sessionId));
            if (channel == null) return;

			var client = new CalnoLixBreakpoints.CalnoLixBreakpointsClient(channel);
			var headers = new Metadata();
			// The credential is the Base64 of the ASCII text "sessionId:apiKey", as Basic
			// authentication expects.
			headers.Add("Authorization", "Basic " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_sessionId + ":" + ClientSettings.Api_key)));

            // The call is disposed only when GetGrpcStreamData returns, and that includes any
            // reconnect it awaits.
            using (var call = client.streamBreakpoints(new BreakpointConnection(), headers)) {
				await GetGrpcStreamData(call.ResponseStream);
			}
		}

        private async Task GetGrpcStreamData(IAsyncStreamReader<BreakpointResponse> responseStream) {
            if (responseStream != null) { 
                try { 
                    while (await responseStream.MoveNext()) {
                        var bpList = new List<IBreakpoint>();
                        var bpResponse = responseStream.Current;
                        foreach (var bp in bpResponse.Breakpoints)
                        {
                            bpList.Add(ProcessBreakpoint(bp));
                        }
                        // clean up removed breakpoints
                        BreakpointRegistry.fireCountBP.RemoveAll((key, value) => !bpList.Select(x => x.BreakpointId).Contains(key));
                        cnt = 0; // a successfully connection overrides counting
                        BreakpointsInfo.SendBreakpointsForPatching(bpList);
                    }
                }
                catch (RpcException e) when (e.Status.StatusCode == StatusCode.Cancelled)
                {
                    // Client canceled
                    Logging.LogMessage(LogLevel.Error, "Streaming was cancelled from the client!", e.Message, e.StackTrace);
                    // Cancellation by the client ends streaming without a reconnect.
                    Cleanup();
                    return;
                }
                catch (Exception err)
                {
                    // we will just try to reconnect...
                    Logging.LogMessage(LogLevel.Error, "onError - received from grpc service, reconnecting...", err.Message, err.StackTrace);
                    Cleanup();
                    await Reconnect();
                    return;
                }

                // Normal completion of the stream is handled like an error: it is followed by a
                // backoff and a reconnect.
                Logging.LogMessage(LogLevel.Information, "onCompleted - received from grpc service, reconnecting...");
                Cleanup();
                await Reconnect();
            }
        }

        /// <summary>
        /// Converts one streamed breakpoint. Named watchers become Watch objects, args are copied
        /// into a plain Dictionary so that SetArgs can derive the class name and limits, and the
        /// filename is set to the relative path.
        /// </summary>
        private Breakpoint ProcessBreakpoint(BreakpointResponse.Types.Breakpoint bp) {
            var watches = new List<Watch>();
            foreach (var key in bp.NamedWatchers.Keys)
            {
                var statement = bp.NamedWatchers[key];
                watches.Add(new Watch(key, statement));
            }

            // Copy bp.Args, which is of class "Google.Protobuf.Collections.MapField", to a Dictionary<string, string>()
            var newArgs = new Dictionary<string, string>();
            foreach (var key in bp.Args.Keys)
            {
                var value = bp.Args[key];
                newArgs.Add(key, value);
            }

            var srcType = bp.SrcType.ToString();
            var b = new Breakpoint(bp.RelPath, lineNumber: (int)bp.LineNo,id: bp.BreakpointId, wsId: bp.WorkspaceId, type: bp.Type).SetCondition(bp.Condition).SetWatches(watches).SetArgs(newArgs).SetSrcType(srcType).SetFireCount(bp.FireCount).SetFilename(bp.RelPath);
            // Each converted breakpoint starts as neither passed nor patched.
            b.IsPassed = false;
            b.IsPatched = false;

            return b;
        }

        private void Cleanup() {
            Logging.LogMessage(LogLevel.Debug, "reconnect clear breakpoints");
        }

        /// <summary>
        /// The delay returned by GetBackoff is in seconds. A delay of 4 waits 4000 ms, and a delay
        /// of 0 or less retries at once.
        /// </summary>
        private async Task Reconnect() {
            cnt += 1;
            int delay = Helpers.GetBackoff(cnt,ClientSettings.Grpc_backoff_max, ClientSettings.Grpc_backoff_multiplier);
            if (delay > 0)
            {
                Logging.LogMessage(LogLevel.Information, string.Format("backing off {0}s", delay));
                await Task.Delay(delay * 1000); // backoff                
            }
            // A channel that is already Ready or Idle reopens the stream directly. Any other state
            // goes back to watching for changes.
            await OnChannelStateChanged(channel.State);
        }
    }
}
