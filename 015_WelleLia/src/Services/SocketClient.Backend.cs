using System.Text.Json;
using Jalvolor.ProtocolV3;
using WelleLia.Services.TunnelPools;

namespace WelleLia.Services
{
    /// <summary>The control connection's tunnel-backend commands, run by TunnelBackendSession.</summary>
    public sealed partial class SocketClient
    {
        private TunnelBackendSession backendSession;

        /// <summary>Each connection gets a fresh backend session, announced in the hello.</summary>
        private partial Guid NewBackendSession()
        {
            var session = new TunnelBackendSession(lifetime.Token);
            Interlocked.Exchange(ref backendSession, session)?.Dispose();
            return session.SessionId;
        }

        partial void NegotiateBackend(string[] capabilities) => backendSession?.Negotiate(capabilities);

        partial void EndBackendSession() => Interlocked.Exchange(ref backendSession, null)?.Dispose();

        partial void RunBackendCommand(ServerCommand command, long correlationId, ref bool handled)
        {
            var body = command.Body ?? Array.Empty<byte>();
            if (!(command.Process is "PrepareTunnelBackendV1" or "StopTunnelBackendV1" or "ProbeTunnelBackendV1"
                || Jalvolor.TunnelPools.Transport.PoolRuntimeProtocol.IsAgentCommand(command.Process)))
                return;
            handled = true;
            _ = AnswerBackendCommandAsync(command, body, correlationId);
        }

        private async Task AnswerBackendCommandAsync(ServerCommand command, byte[] body, long correlationId)
        {
            CommandResult result;
            try
            {
                var session = backendSession ?? throw new InvalidOperationException("No backend session.");
                var status = await session.ExecuteAsync(command.Process, body).ConfigureAwait(false);
                result = new CommandResult { CommandId = command.CommandId, Status = V3ResultStatus.Completed, Body = JsonSerializer.SerializeToUtf8Bytes(status, V3Protocol.JsonOptions) };
            }
            catch (TunnelBackendException ex)
            {
                result = new CommandResult { CommandId = command.CommandId, Status = V3ResultStatus.Failed, Error = ex.Code + ": " + ex.Message };
            }
            catch (Exception ex)
            {
                result = new CommandResult { CommandId = command.CommandId, Status = V3ResultStatus.Indeterminate, Error = ex.Message };
            }
            try { await WriteAsync(V3FrameCodec.Encode(V3FrameType.Result, result, correlationId)).ConfigureAwait(false); } catch { }
        }
    }
}
