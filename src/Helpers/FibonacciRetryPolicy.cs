/*
 * Supplies reconnect delays to an IRetryPolicy consumer as a Fibonacci sequence in seconds: 0,
 * then 1, 1, 2, 3, 5, 8, 13 and 21, then 34 for every later attempt.
 */
using System;
using System.Collections.Generic;
using OrionIntegration.Types;

namespace OrionIntegration.Helpers;

internal class FibonacciRetryPolicy : IRetryPolicy
{
    public IEnumerable<TimeSpan> ReconnectDelays
    {
        get
        {
            yield return TimeSpan.FromSeconds(0);

            yield return TimeSpan.FromSeconds(1);

            yield return TimeSpan.FromSeconds(1);
            yield return TimeSpan.FromSeconds(2);

            yield return TimeSpan.FromSeconds(3);
            yield return TimeSpan.FromSeconds(5);

            yield return TimeSpan.FromSeconds(8);
            yield return TimeSpan.FromSeconds(13);

            yield return TimeSpan.FromSeconds(21);
            // The sequence never ends, so every attempt gets a delay; calling ToList or Count on
            // it would never return.
            while (true)
            {
                yield return TimeSpan.FromSeconds(34);
            }
        }
    }
}
