using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using System.Transactions;
using Nordetra.Data;
using Nordetra.Stubs;
using Xunit;

namespace Nordetra.Tests
{
    public class DataTests
    {
        [Fact]
        public void ParsesRabbitMQUrl()
        {
            var builder = new RabbitMQUrlBuilder("rabbitmq://user:pass@host?x-ha-policy=all");

            Assert.Equal("user", builder.Username);
            Assert.Equal("pass", builder.Password);
            Assert.Equal("host", builder.Host);
            Assert.Equal(XHaPolicy.All, builder.XHaPolicy);
        }

        [Fact]
        public void RejectsUnparsableUrlAndOtherHaPolicy()
        {
            Assert.Throws<ArgumentException>(() => new RabbitMQUrlBuilder("amqp://host"));
            Assert.Throws<ArgumentException>(() => new RabbitMQUrlBuilder("rabbitmq://host?x-ha-policy=nodes"));
        }

        [Fact]
        public void WritesRabbitMQUrlWithCredentialsOnlyWhenBothAreSet()
        {
            var builder = new RabbitMQUrlBuilder { Username = "user", Password = "pass", Host = "host", XHaPolicy = XHaPolicy.All };
            Assert.Equal("rabbitmq://user:pass@host?x-ha-policy=all", builder.ToString());

            builder.Password = null;
            Assert.Equal("rabbitmq://host?x-ha-policy=all", builder.ToString());
        }

        [Fact]
        public void OnDeadlockRunsActionAgainUntilItSucceeds()
        {
            var calls = 0;
            Retry.OnDeadlock(() =>
            {
                if (++calls < 3)
                {
                    throw sqlException(calls == 1 ? 1205 : 3960);
                }
            });

            Assert.Equal(3, calls);
        }

        [Fact]
        public void OnDeadlockPassesOtherErrorsAtOnceAndGivesUpAfterMaxRetries()
        {
            var calls = 0;
            var other = sqlException(547);
            Assert.Same(other, Assert.Throws<SqlException>(() => Retry.OnDeadlock(() => { calls++; throw other; })));
            Assert.Equal(1, calls);

            calls = 0;
            SqlException last = null;
            var exceeded = Assert.Throws<RetriesExceededException>(() => Retry.OnDeadlock(() => { calls++; throw last = sqlException(1205); }));
            Assert.Equal(Retry.MaxRetries, calls);
            Assert.Same(last, exceeded.InnerException);
        }

        [Fact]
        public void SnapshotTransactionRetriesWrappedConflictInFreshSnapshotTransaction()
        {
            var outcomes = new List<TransactionStatus>();
            var calls = 0;
            Retry.SnapshotTransaction(() =>
            {
                Assert.Equal(IsolationLevel.Snapshot, Transaction.Current.IsolationLevel);
                Transaction.Current.TransactionCompleted += (sender, e) => outcomes.Add(e.Transaction.TransactionInformation.Status);
                if (++calls == 1)
                {
                    throw new DatabaseException("conflict", sqlException(3960));
                }
            });

            Assert.Equal(new[] { TransactionStatus.Aborted, TransactionStatus.Committed }, outcomes.ToArray());
        }

        [Fact]
        public void SnapshotTransactionPassesOtherErrorsAtOnceAndGivesUpAfterMaxRetries()
        {
            var other = new DatabaseException("failed", sqlException(1205));
            Assert.Same(other, Assert.Throws<DatabaseException>(() => Retry.SnapshotTransaction(() => { throw other; })));

            var calls = 0;
            SqlException last = null;
            var exceeded = Assert.Throws<RetriesExceededException>(() => Retry.SnapshotTransaction(() => { calls++; throw last = sqlException(3960); }));
            Assert.Equal(Retry.MaxRetries, calls);
            Assert.Same(last, exceeded.InnerException);
        }

        [Fact]
        public void ReadsColumnsThatMayBeNull()
        {
            using (var server = new SqlServerStub())
            using (var connection = new SqlConnection(server.ConnectionString))
            {
                connection.Open();
                using (var reader = new SqlCommand("SELECT 42 AS Id, NULL AS Name, N'hello' AS Title", connection).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal(42, reader.GetValueOrDefault<int>("Id"));
                    Assert.Equal("hello", reader.GetValueOrDefault<string>("Title"));
                    Assert.Null(reader.GetValueOrDefault<string>("Name"));
                    Assert.Null(reader.GetValueOrDefault<int?>("Name"));
                    Assert.Throws<ArgumentOutOfRangeException>(() => reader.GetValueOrDefault<int>("Missing"));
                }
            }
        }

        // SqlException has no public constructor: build one through Mono's internal members.
        private static SqlException sqlException(int number)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var error = (SqlError)typeof(SqlError)
                .GetConstructor(flags, null, new[] { typeof(int), typeof(byte), typeof(byte), typeof(string), typeof(string), typeof(string), typeof(int), typeof(Exception) }, null)
                .Invoke(new object[] { number, (byte)0, (byte)13, "server", "error " + number, "", 0, null });
            var errors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
            typeof(SqlErrorCollection).GetMethod("Add", flags).Invoke(errors, new object[] { error });
            return (SqlException)typeof(SqlException)
                .GetMethod("CreateException", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(SqlErrorCollection), typeof(string) }, null)
                .Invoke(null, new object[] { errors, "12.0.0" });
        }
    }
}
