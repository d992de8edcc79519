/*
 * Runs an action up to maxAttemptCount times, sleeping retryInterval before each retry, and
 * returns the first successful result. If every attempt throws, it throws an AggregateException
 * holding each exception in order. The void overload wraps the action in a function that returns
 * null.
 */
using System;
using System.Collections.Generic;

namespace PELRILOR.Base.Threading
{
    public static class Retry
    {
        public static void Do(Action action, TimeSpan retryInterval, int maxAttemptCount = 3)
        {
            Do<object>(() =>
            {
                action();
                return null;
            }, retryInterval, maxAttemptCount);
        }

        public static T Do<T>(Func<T> action, TimeSpan retryInterval, int maxAttemptCount = 3)
        {
            var exceptions = new List<Exception>();

            // A maxAttemptCount of 0 or less means no attempt runs, and an AggregateException with
            // no inner exceptions is thrown.
            for (int attempted = 0; attempted < maxAttemptCount; attempted++)
            {
                try
                {
                    if (attempted > 0)
                    {
                        // The sleep happens only before retries, so three failing attempts sleep
                        // twice and none of them sleeps after the last failure.
                        TaskSupport.Sleep(retryInterval);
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
    }
}
