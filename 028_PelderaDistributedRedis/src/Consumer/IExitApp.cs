/*
 * Contract with a single Exit call for ending the application.
 */
namespace Peldera.Distributed.Redis.Consumer;

public interface IExitApp
{
    void Exit();
}
