/*
 * Ends the process with exit code 1 after a two-second pause.
 */
namespace Peldera.Distributed.Redis.Consumer;

public class ExitApp : IExitApp
{
    public void Exit()
    {
        Thread.Sleep(2000);
        Environment.Exit(1);
    }
}
