using System;
using System.Data.SQLiteCipher;
using System.Threading;

namespace Example
{
    /// <summary>
    /// Logs a few items through Console once it is wrapped by a SqliteLogWriter.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Console.SetOut(new SqliteLogWriter());

            Console.WriteLine("Opened {0} with {1} tables", "main.db", 3);
            Console.Write(new { rows = 2 });
            Console.WriteLine();

            // The writes reach the terminal on background tasks.
            Thread.Sleep(500);
        }
    }
}
