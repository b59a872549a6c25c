/*
 * Retry settings with defaults of 5 retries, a 500 ms base delay and a growth factor of 1.7.
 */
using System;

namespace Peldera.MicroserviceCommunication.ApiClient;

public class MicroserviceRestRequestRetryOptions
{
    public const int DefaultRetryCount = 5;
    public const double DefaultSleepDurationMultiplier = 1.7;
    public const long DefaultSleepDurationMs = 500L;

    public int RetryCount { get; set; } = DefaultRetryCount;
    public double SleepDurationMultiplier { get; set; } = DefaultSleepDurationMultiplier;
    public TimeSpan SleepDuration { get; set; } = TimeSpan.FromMilliseconds(DefaultSleepDurationMs);

    /// <summary>
    /// The delay is SleepDuration times the multiplier raised to (attempt − 1), truncated to whole
    /// milliseconds. With the defaults, attempts 1, 2 and 3 wait 500, 850 and 1445 ms, and attempt
    /// 0 gives 294 ms.
    /// </summary>
    public TimeSpan GetAttemptDelay(int attempt) => TimeSpan.FromMilliseconds((long)(SleepDuration.TotalMilliseconds * Math.Pow(SleepDurationMultiplier, attempt - 1)));
}
