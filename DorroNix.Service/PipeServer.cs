/*
 * Answers one-line license status queries over a named local pipe that any authenticated local
 * user can open. The accept loop creates a fresh pipe instance for each client and hands the
 * connected instance to an unawaited handler. That handler reads the shared LicenseState and never
 * the license file. Accept errors are retried with exponential backoff, and cancellation ends the
 * loop.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using DorroNix.Shared;

namespace DorroNix.Service;

public class PipeServer : BackgroundService
{
    private const string PipeName = "DorroNixLicense";
    private readonly LicenseState _state;
    private readonly ILogger<PipeServer> _logger;

    public PipeServer(LicenseState state, ILogger<PipeServer> logger)
    {
        _state = state;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(@"Pipe server listening on \\.\pipe\{Name}", PipeName);
        // Backoff in milliseconds. It is zero after a successful connection and grows only across
        // consecutive failures.
        int retryDelay = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipe();
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                retryDelay = 0;
                _ = HandleAsync(pipe, stoppingToken); // fire-and-forget, not awaited
                // Clearing the local variable stops the catch blocks from disposing a pipe that
                // HandleAsync now owns and disposes.
                pipe = null; // ownership transferred to HandleAsync
            }
            catch (OperationCanceledException) { pipe?.Dispose(); break; }
            catch (Exception ex)
            {
                pipe?.Dispose();
                // The first failure waits 1000 ms, then 2000, 4000, 8000 and 16000 ms, and after
                // that the wait is capped at 30000 ms.
                retryDelay = retryDelay == 0 ? 1000 : Math.Min(retryDelay * 2, 30000);
                _logger.LogError(ex, "Pipe server error; retrying in {Delay}ms", retryDelay);
                await Task.Delay(retryDelay, stoppingToken).ConfigureAwait(false);
            }
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        // LocalSystem gets full control and authenticated users get read/write only, so clients
        // can query but cannot change the pipe's security.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));

        // Allowing the maximum number of instances lets a new listener be created while earlier
        // connections are still being handled. Passing 0 for both buffer sizes leaves the buffer
        // sizes to the system.
        return NamedPipeServerStreamAcl.Create(
            PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0, 0, security);
    }

    private async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, leaveOpen: true);
                using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };

                // The result is null if the client disconnects without sending a line. Any request
                // other than exactly "QUERY" gets no reply and the connection is simply closed.
                var request = await reader.ReadLineAsync(ct).ConfigureAwait(false);

                if (request == "QUERY")
                {
                    // Any status other than Licensed or Expired is reported as unlicensed.
                    var response = _state.Status switch
                    {
                        LicenseStatus.Licensed => "V1:LICENSED",
                        LicenseStatus.Expired => "V1:EXPIRED",
                        _ => "V1:UNLICENSED"
                    };
                    await writer.WriteLineAsync(response.AsMemory(), ct).ConfigureAwait(false);
                    _logger.LogDebug("Pipe query answered: {Response}", response);
                }
            }
            catch (Exception ex)
            {
                // Client disconnects mid-exchange are normal, so they are logged at debug level
                // and the pipe is still disposed by the using block.
                _logger.LogDebug(ex, "Pipe connection closed unexpectedly");
            }
        }
    }
}
