/*
 * Runs an action and repeats it after a pause when it throws, up to a fixed number of attempts.
 * The void overloads wrap the action so that every path goes through the generic Do<T>.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Configurator.API
{
    public static class Retry
    {
        public static void Do(
            Action action,
            TimeSpan retryInterval,
            int maxAttemptCount = 3)
        {
            Do<object>(() =>
            {
                action();
                return null;
            }, retryInterval, maxAttemptCount);
        }

        public static T Do<T>(
            Func<T> action,
            TimeSpan retryInterval,
            int maxAttemptCount = 3)
        {
            var exceptions = new List<Exception>();
            // Sleeps before every attempt but the first, so with the defaults, failing twice and
            // then succeeding waits 1 second in all. If every attempt fails, all the exceptions
            // are thrown together in one AggregateException, and a count of zero or less makes no
            // attempt and throws an empty one.
            for (int attempted = 0; attempted < maxAttemptCount; attempted++)
            {
                try
                {
                    if (attempted > 0)
                    {
                        Thread.Sleep(retryInterval);
                    }
                    return action();
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }
            throw new AggregateException(exceptions);
        }

        public static T Do<T>(Func<T> action)
        {
            return Do(action, TimeSpan.FromMilliseconds(defaultRetryIntervalMs));
        }

        public static void Do(Action action)
        {
            Do(action, TimeSpan.FromMilliseconds(defaultRetryIntervalMs));
        }

        private const int defaultRetryIntervalMs = 500;
    }
}
