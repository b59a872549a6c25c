/*
 * Runs one background loop that pulls messages of one type from a Redis stream through a consumer
 * group and hands each one to a message consumer, with up to a configured number of messages
 * handled at once. Start launches the loop a single time under a lock, and DisposeAsync cancels
 * it, waits for it, then tears down the token source and the lock. The loop makes sure the
 * consumer group exists, then repeatedly takes a concurrency slot and asks the message provider
 * for the next message. When no message is available it sleeps for the idle period; otherwise it
 * starts handling without awaiting it. Consecutive failures beyond a configured threshold make the
 * application exit.
 */
using Peldera.Distributed.Queue;
using Peldera.Distributed.Redis.Configuration;
using Peldera.Distributed.Redis.Db;
using Peldera.Distributed.Redis.Settings;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.Distributed.Redis.Consumer;

internal class ConsumerWorker<TConsumerImplementer, TMessage> : IConsumerWorker<TConsumerImplementer, TMessage>
    where TConsumerImplementer : IDistributedConsumer<TMessage>
{
    private readonly IRedisStreamsConfiguration _configuration;
    private readonly IConsumerGroupCreator _consumerGroupCreator;
    /// <summary>
    /// Cancelled by DisposeAsyncCore to stop the loop; its token also goes to Task.Run, the waits,
    /// the delay and each handler's continuation.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    private readonly IExtendedLogger _logger;
    private readonly INextMessageConsumer<TConsumerImplementer, TMessage> _nextMessageConsumer;
    private readonly IConsumerMessageProvider _consumerMessageProvider;
    /// <summary>
    /// Single-slot lock that makes Start and disposal mutually exclusive.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
    private readonly DistributedConsumerSettings _distributedConsumerSettings;
    private readonly IExitApp _exitApp;
    private volatile bool _isDisposed;
    /// <summary>
    /// Holds the running loop; once set, a second Start call throws.
    /// </summary>
    private Task? _task;


    public ConsumerWorker(IRedisStreamsConfiguration configuration, IExtendedLogger logger, IConsumerGroupCreator consumerGroupCreator, INextMessageConsumer<TConsumerImplementer, TMessage> nextMessageConsumer, IConsumerSettingsProvider<TConsumerImplementer, TMessage> consumerSettingsProvider, IConsumerMessageProvider consumerMessageProvider, IRedisDatabaseProvider redisDatabaseProvider, IExitApp exitApp)
    {
        _configuration = configuration;
        _logger = logger;
        _consumerGroupCreator = consumerGroupCreator;
        _nextMessageConsumer = nextMessageConsumer;
        _consumerMessageProvider = consumerMessageProvider;
        // Settings are read once here, so the stream name, parallelism, serializer and attempt
        // limit stay fixed for this worker's lifetime.
        _distributedConsumerSettings = consumerSettingsProvider.GetSettings();
        _exitApp = exitApp;
    }

    public void Start()
    {
        _semaphoreSlim.Wait();
        try
        {
            ArgumentNullException.ThrowIfNull(_isDisposed);

            if (_task != null)
            {
                throw new InvalidOperationException("Task should not be started.");
            }

            // The token is captured before Task.Run; if it is already cancelled, Task.Run returns
            // a cancelled task and the loop never runs.
            var cancellationToken = _cancellationTokenSource.Token;
            _task = Task.Run(() => ConsumeMessages(cancellationToken), cancellationToken);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Swallows ObjectDisposedException, which a repeated dispose gets when it waits on the
    /// semaphore the first dispose already disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await DisposeAsyncCore();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task ConsumeMessages(CancellationToken cancellationToken)
    {
        // Each run gets a fresh GUID consumer name inside the service-named group, so every worker
        // appears to Redis as a separate consumer of the same group.
        var context = new RedisConsumerContext
        {
            Stream = _distributedConsumerSettings.FormatStreamName<TMessage>(_configuration.ServiceName),
            Group = _configuration.ServiceName,
            Name = Guid.NewGuid().ToString()
        };
        try
        {
            await _consumerGroupCreator.CreateConsumerGroupIfNeeded(context.Stream, context.Group);
            _logger.Info("Consuming messages from stream", new
            {
                context.Stream,
                context.Name
            });
            var degreeOfParallelism = _distributedConsumerSettings.DegreeOfParallelism;
            // One slot per message being handled. For example, with DegreeOfParallelism 4, four
            // messages can be in flight, and the fifth WaitAsync blocks until a handler finishes.
            var slim = new SemaphoreSlim((int)degreeOfParallelism);
            // Counts consecutive failures of the loop body; it is reset after an empty poll and
            // whenever a handler finishes.
            var failWhenPullMessage = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await slim.WaitAsync(cancellationToken);
                    var redisStreamMessage = await _consumerMessageProvider.GetMessage<TMessage>(context, _distributedConsumerSettings.Serializer, _distributedConsumerSettings.MaxAttempts.Value);
                    if (redisStreamMessage is null)
                    {
                        // The slot stays held during the idle delay and is released afterwards, so
                        // an empty stream is polled once per idle period.
                        await Task.Delay(this._configuration.ConsumerIdlePeriod, cancellationToken);
                        failWhenPullMessage = 0;
                        slim.Release();
                        continue;
                    }

                    // Not awaited, so the loop goes straight to the next message while this one is
                    // handled. The continuation frees the slot whether handling succeeded or
                    // failed, unless the token has been cancelled.
                    _nextMessageConsumer.ConsumeNextMessage(context, redisStreamMessage, cancellationToken)
                        .ContinueWith(_ =>
                        {
                            slim.Release();
                            failWhenPullMessage = 0;
                        }, cancellationToken);
                }
                catch (Exception ex) when (ex is TaskCanceledException or ObjectDisposedException)
                {
                    // Cancellation from WaitAsync or the delay lands here. The slot release is
                    // attempted and any error from it is ignored; the while condition then ends
                    // the loop.
                    _logger.Warning("Consumer was cancelled (internal)", ex, context);
                    try
                    {
                        slim.Release();
                    }
                    catch
                    {
                    }
                }
                catch (Exception ex)
                {
                    const string message = "Error occured in consumer worker while processing messages, will continue to be processed.";

                    _logger.Error(message, ex, context);
                    // The counter is checked before it is incremented. With a threshold of 3, the
                    // counts seen are 0, 1, 2, 3 and then 4, so the app exits on the fifth
                    // consecutive failure.
                    if (failWhenPullMessage > _configuration.NumberOfFailingConsumeMessagesBeforeExitApp)
                    {
                        _logger.Error("Error occured in consumer worker while processing stream, messages are stopping to be consumed and therefore the app will be stopped", ex, context);
                        _exitApp.Exit();
                    }
                    
                    try
                    {
                        // Frees this iteration's slot so the next iteration can retry.
                        slim.Release();
                    }
                    catch (ArgumentOutOfRangeException exc)
                    {
                        _logger.Warning("Fail to release slim", exc, context);
                    }
                    failWhenPullMessage = failWhenPullMessage + 1;
                }
            }
        }
        catch (Exception ex) when (ex is TaskCanceledException or ObjectDisposedException)
        {
            // Cancellation raised outside the inner loop, for example during group creation, ends
            // the worker with only a warning.
            _logger.Warning("Consumer was cancelled", ex, context);
        }
        catch (Exception ex)
        {
            // Any other failure here, such as group creation failing, stops this worker's
            // consumption without exiting the app.
            var message = "Error occured in consumer worker while processing stream, messages are stopping to be consumed";

            _logger.Error(message, ex, context);
        }
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        // The same lock as Start, so disposal cannot interleave with starting the loop.
        await _semaphoreSlim.WaitAsync();
        try
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // Cancels before awaiting, so the loop's pending WaitAsync or delay wakes up and the
            // loop can end.
            _cancellationTokenSource.Cancel();
            if (_task is { IsCompleted: false })
            {
                try
                {
                    // The loop catches its own errors, so only a task cancelled before it ran is
                    // expected here.
                    await _task; // block on await
                }
                catch (TaskCanceledException)
                {
                }
            }

            // Disposed only after the loop task has ended.
            _cancellationTokenSource.Dispose();
        }
        finally
        {
            _semaphoreSlim.Release();
            // After this, Start throws ObjectDisposedException from Wait, and a repeated dispose
            // gets it from WaitAsync, where DisposeAsync swallows it.
            _semaphoreSlim.Dispose();
        }
    }
}
