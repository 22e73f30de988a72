/*
 * Tests expect a SqliteLogWriter to pass each write to a wrapped writer as a separate line,
 * possibly from background tasks. For that reason, each assertion polls the shared StringWriter
 * until enough lines arrive and then compares them as an unordered set. A synchronized wrapper of
 * that StringWriter stands in for Console.Out in the console test.
 */
using System;
using System.Data.SQLiteCipher;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    public class SqliteLogWriterTests
    {
        private readonly StringWriter text = new StringWriter();
        private readonly TextWriter target;

        public SqliteLogWriterTests()
        {
            this.target = TextWriter.Synchronized(this.text);
        }

        /// <summary>
        /// Waits a bounded time for the expected number of lines, then compares them ignoring order.
        /// Reads under the locks that writes to either writer take.
        /// </summary>
        private void AssertLines(params string[] expected)
        {
            var lines = new string[0];
            // The loop makes up to 200 tries, sleeping 50 ms after the first, so it waits about
            // ten seconds at most. It stops once the count reaches the expected number, so any
            // surplus or shortfall fails the Equal below.
            for (int i = 0; i < 200 && lines.Length < expected.Length; i++)
            {
                Thread.Sleep(i == 0 ? 0 : 50);
                lock (this.target)
                lock (this.text)
                {
                    lines = this.text.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
                }
            }

            // Sorting both sides ordinally makes the check independent of the order in which
            // separate writes arrive.
            Assert.Equal(expected.OrderBy(s => s, StringComparer.Ordinal), lines.OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void TextWritesReachTheWrappedWriterEachOnItsOwnLine()
        {
            var log = new SqliteLogWriter(this.text);

            log.Write("text");
            log.Write(42);
            log.Write('c');
            log.WriteLine(true);
            log.Write("{0}", 1);
            log.Write("{0}{1}", 1, 2);
            log.WriteLine("{0}{1}{2}", 1, 2, 3);
            log.WriteLine("{0}{1}{2}{3}", new object[] { 1, 2, 3, 4 });
            log.Write("abc".ToCharArray());
            // This write is expected as "abcd[1->3]": the whole array, then the index and index
            // plus count (1 and 1+2=3).
            log.Write("abcd".ToCharArray(), 1, 2);
            // A bare WriteLine is expected as a line of equals signs.
            log.WriteLine();
            var burst = new string('b', 1000);
            for (int i = 0; i < 1000; i++)
            {
                log.Write(burst);
            }

            // 1000 writes of 1000 characters must yield exactly 1000 separate lines, with none
            // merged or dropped.
            AssertLines(Enumerable.Repeat(burst, 1000).Concat(new[] { "text", "42", "c", "True", "1", "12",
                "123", "1234", "abc", "abcd[1->3]", "==================================" }).ToArray());
        }

        [Fact]
        public void ObjectAndDoubleWritesGoOutAsJson()
        {
            var log = new SqliteLogWriter(this.text);

            log.Write(new { rows = 2 });
            log.Write(1.5);

            AssertLines("{\"rows\":2}", "1.5");
        }

        [Fact]
        public void WriterWithOldWriterIsUnwrappedUnlessItsGetterThrows()
        {
            var outer = new SqliteLogWriter(new SqliteLogWriter(this.text));
            outer.Write("once");

            // Nesting is expected to unwrap to the innermost StringWriter, with "once" written a
            // single time.
            Assert.Same(this.text, outer.OldWriter);
            AssertLines("once");

            var throwing = new ThrowingOldWriter();
            Assert.Same(throwing, new SqliteLogWriter(throwing).OldWriter);
        }

        [Fact]
        public void DefaultWriterWrapsConsoleOut()
        {
            var original = Console.Out;
            Console.SetOut(this.target);
            try
            {
                new SqliteLogWriter().Write("console");

                AssertLines("console");
            }
            finally
            {
                Console.SetOut(original);
            }
        }

        private class ThrowingOldWriter : StringWriter
        {
            /// <summary>
            /// A property named OldWriter that throws checks that the constructor then keeps the
            /// given writer itself.
            /// </summary>
            public TextWriter OldWriter => throw new InvalidOperationException();
        }
    }
}
