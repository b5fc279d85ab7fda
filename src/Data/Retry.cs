/*
 * Runs an action up to MaxRetries times, sleeping RetryDelay after each retryable SQL failure and
 * rethrowing any other error at once. OnDeadlock retries on error numbers 1205 and 3960.
 * SnapshotTransaction wraps each attempt in a new snapshot-isolation TransactionScope and retries
 * only 3960, whether it is thrown directly or is the inner exception of a DatabaseException. When
 * every attempt fails, both throw RetriesExceededException with the last caught error as its inner
 * exception.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Transactions;

namespace Nordetra.Data
{
    public static class Retry
    {
        public static readonly int MaxRetries = 5;
        public static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(10);

        public static void OnDeadlock(Action action)
        {
            SqlException lastException = null;
            for (var i = 0; i < MaxRetries; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch (SqlException exception)
                {
                    if (exception.Number == 1205 || exception.Number == 3960)
                    {
                        lastException = exception;
                        // The sleep also follows the final attempt, so five failures cost at least
                        // 5 × 10 ms = 50 ms before the exception is thrown.
                        Thread.Sleep(RetryDelay);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            throw new RetriesExceededException("Exceeded maximum retries.", lastException);
        }

        public static void SnapshotTransaction(Action action)
        {
            Exception lastException = null;
            for (int i = 0; i < MaxRetries; i++)
            {
                try
                {
                    using (var transaction = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { IsolationLevel = IsolationLevel.Snapshot }))
                    {
                        action();
                        // Complete is reached only when the action returns, so a failed attempt
                        // disposes the scope uncompleted and its work is rolled back before the
                        // next try.
                        transaction.Complete();
                        return;
                    }
                }
                catch (SqlException exception)
                {
                    if (exception.Number == 3960)
                    {
                        lastException = exception;
                        Thread.Sleep(RetryDelay);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (DatabaseException exception)
                {
                    // A DatabaseException is retried only when its inner exception is a
                    // SqlException numbered 3960; any other DatabaseException is rethrown.
                    if (exception.InnerException != null && exception.InnerException is SqlException && ((SqlException)exception.InnerException).Number == 3960)
                    {
                        lastException = exception;
                        Thread.Sleep(RetryDelay);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            throw new RetriesExceededException("Exceeded maximum retries.", lastException);
        }
    }
}
