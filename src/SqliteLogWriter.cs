/*
 * Sends text from the standard TextWriter calls on to another writer. Each overridden Write and
 * WriteLine overload turns its arguments into a deferred string-producing function and hands it to
 * TryWrite. TryWrite runs that function on a thread-pool task and writes the result as one line
 * with WriteLine. The constructor picks the target, unwrapping a writer that exposes its own
 * OldWriter. OldWriter is the only shared state and also serves as the lock for output.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace System.Data.SQLiteCipher
{
    public class SqliteLogWriter : TextWriter
    {
        /// <summary>
        /// Console.Out is read once, here, so a later Console.SetOut does not change where this
        /// instance writes.
        /// </summary>
        public SqliteLogWriter() : this(Console.Out)
        {

        }

        public SqliteLogWriter(TextWriter oldWriter)
        {
            // Reflection looks for a public property named OldWriter on the runtime type, so
            // wrapping another SqliteLogWriter reuses its target: new SqliteLogWriter(new
            // SqliteLogWriter(x)).OldWriter is x, not the inner wrapper, when x itself has no such
            // property.
            try
            {
                var oldWriterProperty = oldWriter.GetType().GetProperty("OldWriter"
                    , Reflection.BindingFlags.Instance | Reflection.BindingFlags.Public |
                      Reflection.BindingFlags.Static);

                // When no such property exists, oldWriterProperty is null and the given writer itself
                // is used.
                this.OldWriter = (TextWriter) oldWriterProperty?.GetValue(oldWriter, null) ?? oldWriter;
            }
            catch
            {
                // Any failure keeps the given writer, such as a null writer (GetType throws) or a
                // property value that is not a TextWriter. With null, OldWriter stays null and
                // TryWrite drops every message.
                this.OldWriter = oldWriter;
            }
        }

        /// <summary>
        /// Set only in the constructor; every message goes to it, and it is also the lock object in
        /// TryWrite.
        /// </summary>
        public TextWriter OldWriter { get; }


        /// <summary>
        /// Only reported to callers; text reaches OldWriter as strings, and OldWriter does its own
        /// encoding.
        /// </summary>
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(string format, params object[] arg)
        {
            TryWrite(() => string.Format(format, arg));
        }

        public override void Write(string format, object arg0, object arg1, object arg2)
        {
            TryWrite(() => string.Format(format, arg0, arg1, arg2));
        }

        public override void Write(string format, object arg0)
        {
            TryWrite(() => string.Format(format, arg0));
        }

        /// <summary>
        /// Objects and doubles passed to Write go through InnerStaticCaller.GetJsonString, whereas
        /// WriteLine(object) and WriteLine(double) use ToString.
        /// </summary>
        public override void Write(object value)
        {
            TryWrite(() => InnerStaticCaller.GetJsonString(value));
        }

        /// <summary>
        /// Each Write call ends up as a separate line, because TryWrite writes with WriteLine; a
        /// null string gives an empty line.
        /// </summary>
        public override void Write(string value)
        {
            TryWrite(() => value);
        }

        public override void Write(decimal value)
        {
            TryWrite(() => value.ToString());
        }

        public override void Write(double value)
        {
            TryWrite(() => InnerStaticCaller.GetJsonString(value));
        }

        public override void Write(string format, object arg0, object arg1)
        {
            TryWrite(() => string.Format(format, arg0, arg1));
        }

        public override void Write(ulong value)
        {
            TryWrite(() => value.ToString());
        }

        public override void Write(long value)
        {
            TryWrite(() => value.ToString());
        }

        public override void Write(uint value)
        {
            TryWrite(() => value.ToString());
        }

        public override void Write(int value)
        {
            TryWrite(() => value.ToString());
        }

        public override void Write(char value)
        {
            TryWrite(() => value.ToString());
        }

        public override void Write(bool value)
        {
            TryWrite(() => value.ToString());
        }

        public override void Write(char[] buffer, int index, int count)
        {
            // The whole buffer is written, followed by the requested range as start->end: buffer
            // "hello", index 1, count 3 gives "hello[1->4]".
            var text = new string(buffer);
            TryWrite(() => text + $"[{index}->{index + count}]");
        }

        public override void Write(char[] buffer)
        {
            var text = new string(buffer);
            TryWrite(() => text);
        }

        public override void Write(float value)
        {
            TryWrite(() => value.ToString());
        }

        public override void WriteLine(string value)
        {
            TryWrite(() => value);
        }

        public override void WriteLine(object value)
        {
            // A null object yields a null message, which OldWriter.WriteLine prints as an empty
            // line.
            TryWrite(() => value?.ToString());
        }

        public override void WriteLine(string format, params object[] arg)
        {
            TryWrite(() => string.Format(format, arg));
        }

        public override void WriteLine(string format, object arg0, object arg1)
        {
            TryWrite(() => string.Format(format, arg0, arg1));
        }

        public override void WriteLine(string format, object arg0, object arg1, object arg2)
        {
            TryWrite(() => string.Format(format, arg0, arg1, arg2));
        }

        public override void WriteLine(decimal value)
        {
            TryWrite(() => value.ToString());
        }

        public override void WriteLine(string format, object arg0)
        {
            TryWrite(() => string.Format(format, arg0));
        }

        public override void WriteLine(double value)
        {
            TryWrite(() => value.ToString());
        }

        public override void WriteLine(uint value)
        {
            TryWrite(() => value.ToString());
        }

        public override void WriteLine(ulong value)
        {
            TryWrite(() => value.ToString());
        }

        public override void WriteLine(long value)
        {
            TryWrite(() => value.ToString());
        }

        public override void WriteLine(int value)
        {
            TryWrite(() => value.ToString());
        }

        public override void WriteLine(bool value)
        {
            TryWrite(() => value.ToString());
        }

        public override void WriteLine(char[] buffer, int index, int count)
        {
            var text = new string(buffer);
            TryWrite(() => text + $"[{index}->{index + count}]");
        }

        public override void WriteLine(char[] buffer)
        {
            var text = new string(buffer);
            TryWrite(() => text);
        }

        public override void WriteLine(char value)
        {
            TryWrite(() => value.ToString());
        }

        public override void WriteLine(float value)
        {
            TryWrite(() => value.ToString());
        }

        /// <summary>
        /// The parameterless WriteLine prints a fixed separator line rather than an empty line.
        /// </summary>
        public override void WriteLine()
        {
            TryWrite(() => "==================================");
        }

        /// <summary>
        /// GetContent runs on the background task, so formatting cost and any formatting exception
        /// stay off the calling thread. Captured arguments are read when the task runs, not when
        /// Write is called; char arrays are copied at the call, as callers reuse them. Each message
        /// starts its own task, so lines can reach OldWriter out of order, but writes to OldWriter
        /// are taken one at a time under a lock on it.
        /// </summary>
        public virtual void TryWrite(Func<string> GetContent)
        {
            // This method returns before the message is written. An exception from GetContent or
            // from OldWriter is captured in the discarded task, so the caller never sees it.
            Task.Factory.StartNew(() =>
            {
                var msg = GetContent.Invoke();

                // The lock falls back to this when OldWriter is null, so the lock statement never
                // receives null; the write is then skipped.
                lock (this.OldWriter ?? this)
                {
                    this.OldWriter?.WriteLine(msg);
                }
            });
        }
    }
}
