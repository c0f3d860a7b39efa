/*
 * Polls every 200 ms until the given file exists, and cancelling the token ends the wait by
 * throwing.
 */
namespace BriroNia.Dynamics.BusinessCentral.Agent.Common;

public static class AgentStopSignal
{
    public static async Task WaitAsync(string path, CancellationToken cancellationToken)
    {
        while (!File.Exists(path))
            await Task.Delay(200, cancellationToken);
    }
}
