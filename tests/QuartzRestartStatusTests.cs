/*
 * Runs the non-public Main of QuartzRestartStatus by reflection and checks the exit code and
 * printed text it returns for each case. Each test fills its own temporary SQLite file with
 * AT_PROCTRACK rows, then passes Main a quartz user, that file's path, a cube name, a command name
 * and a type. A row's process id is either this test process, which is running, or int.MaxValue,
 * which the tests expect to count as not running. The expected codes run from 9000 to 9006 for the
 * outcomes, with -9001 and -9002 for failure and bad arguments.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Xunit;

namespace QuavoVel.Tests
{
    // Main writes to the one Console, so these tests stay in one class and never run in parallel.
    public class QuartzRestartStatusTests : IDisposable
    {
        /// <summary>
        /// A process id the tests expect no running process to have, so a row with it reads as a
        /// run that ended and left a restart pending.
        /// </summary>
        private const int Dead = int.MaxValue;
        private static readonly int Live = Environment.ProcessId;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random file and no
        /// rows leak between tests.
        /// </summary>
        private readonly string database = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");

        public void Dispose()
        {
            // File.Delete doesn't throw when the file is absent, which is the case after
            // CannotDetermineWithoutDatabase.
            File.Delete(database);
        }

        /// <summary>
        /// rows is flat and read four at a time as PROCNAME, PROCID, INFOID, INFOTEXT; a length
        /// that is not a multiple of four throws. With no rows it only creates the table.
        /// </summary>
        private void Table(params object[] rows)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AT_PROCTRACK.sql"));
                command.ExecuteNonQuery();
                command.CommandText = "INSERT INTO AT_PROCTRACK (PROCNAME, PROCID, INFOID, INFOTEXT) VALUES ($name, $id, $infoId, $infoText)";
                for (int row = 0; row < rows.Length; row += 4)
                {
                    // The one command object is reused for every row, so the last row's parameters
                    // must go before the next row's are added.
                    command.Parameters.Clear();
                    // A null becomes DBNull so the column holds SQL NULL, which
                    // RowsWithoutNameOrIdAreSkipped needs.
                    command.Parameters.AddWithValue("$name", rows[row] ?? DBNull.Value);
                    command.Parameters.AddWithValue("$id", rows[row + 1] ?? DBNull.Value);
                    command.Parameters.AddWithValue("$infoId", rows[row + 2]);
                    command.Parameters.AddWithValue("$infoText", rows[row + 3]);
                    command.ExecuteNonQuery();
                }
            }
        }

        private static (int Code, string Output) Run(params string[] args)
        {
            MethodInfo main = Assembly.Load("QuartzRestartStatus").GetType("QuavoVel.QuartzRestartStatus")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Console.Out is swapped for a StringWriter to capture what Main prints, and the
            // finally block puts the real writer back even if Main throws.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return ((int)main.Invoke(null, new object[] { args }), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        private (int Code, string Output) Status(string command, string type)
        {
            return Run("quartz", database, "PLANNING", command, type);
        }

        [Theory]
        [InlineData("CIMDATRM", false, "DATA", "data", 9001, "Restart pending for command")]
        [InlineData("CIMDATRM", true, "DATA", "data", 9002, "Command is currently running")]
        [InlineData("CIMDATRM", false, "DATA", "structure", 9003, "Restart pending for different type")]
        [InlineData("CIMDATRM", true, "STRUCTURE", "data", 9000, "Restart not pending for command")]
        [InlineData("CIMLOAD", false, "DATA", "data", 9000, "Restart not pending for command")]
        public void OwnRestartState(string procName, bool live, string jobName, string type, int code, string line)
        {
            Table(procName, live ? Live : Dead, "JOBNAME", jobName);

            // The whole output must be the one expected line, so CIMDATRM with a dead DATA row and
            // type data gives 9001, and with a live row it gives 9002.
            Assert.Equal((code, line + Environment.NewLine), Status("CIMDATRM", type));
        }

        [Theory]
        [InlineData("CIMSYNCPKBF", true, "DATA", 9006, "Blocking command is currently running")]
        [InlineData("CIMSYNCPKBF", false, "DATA", 9004, "Restart pending for blocking command")]
        [InlineData("CIMDATUPD", false, "STRUCTURE", 9004, "Restart pending for blocking command")]
        [InlineData("CIMDATRM", false, "DATA", 9000, "Restart not pending for command")]
        [InlineData("CIMDATUPD", false, "DATA", 9000, "Restart not pending for command")]
        public void BlockingCommand(string procName, bool live, string jobName, int code, string line)
        {
            Table(procName, live ? Live : Dead, "JOBNAME", jobName);

            Assert.Equal((code, line + Environment.NewLine), Status("CIMLOAD", "data"));
        }

        [Theory]
        [InlineData("CIMSYNCPKBF", 9006, "Blocking command is currently running")]
        [InlineData("CIMDATRM", 9002, "Command is currently running")]
        public void EveryEntryIsWeighed(string liveProcName, int code, string line)
        {
            // The dead CIMDATRM row comes first and the live row second, so the expected codes
            // only hold if Main weighs every row instead of stopping at the first match.
            Table("CIMDATRM", Dead, "JOBNAME", "DATA", liveProcName, Live, "JOBNAME", "DATA");

            Assert.Equal((code, line + Environment.NewLine), Status("CIMDATRM", "data"));
        }

        [Theory]
        [InlineData("quartz", "db", "PLANNING")]
        [InlineData("quartz", "db", "CIMSYNCPKBF", "CIMSYNCPKBF", "data")]
        public void ArgumentMissing(params string[] args)
        {
            Assert.Equal((-9002, "Usage: [quartz user] [data source] [cube name] [command name] ['data' | 'structure']" + Environment.NewLine), Run(args));
        }

        [Fact]
        public void CannotDetermineWithoutPassword()
        {
            // The schema exists but holds no rows, so the failure must come from the unknown cube
            // name rather than a missing table.
            Table();

            (int code, string output) = Run("quartz", database, "NOSUCHCUBE", "CIMDATRM", "data");

            Assert.Equal(-9001, code);
            // The regex wants a line naming the user and cube, then one or more line breaks, then
            // the message as the last line.
            Assert.Matches("quartz.*NOSUCHCUBE.*\n+Cannot determine if restart is pending\n$", output);
        }

        [Fact]
        public void CannotDetermineWithoutDatabase()
        {
            (int code, string output) = Status("CIMDATRM", "data");

            Assert.Equal(-9001, code);
            Assert.EndsWith("Cannot determine if restart is pending" + Environment.NewLine, output);
            // Main must not leave a database file behind when none existed.
            Assert.False(File.Exists(database));
        }

        [Fact]
        public void JobNameRowGivesTheTypeThatOtherRowsKeep()
        {
            // Only the middle row is JOBNAME; the STEP rows around it must keep its DATA type, so
            // a dead run with type data still gives 9001.
            Table("CIMDATRM", Dead, "STEP", "load", "CIMDATRM", Dead, "JOBNAME", "DATA", "CIMDATRM", Dead, "STEP", "save");

            Assert.Equal(9001, Status("CIMDATRM", "data").Code);
        }

        [Fact]
        public void RowsWithoutNameOrIdAreSkipped()
        {
            // One row has no name and the other no id, so neither counts and the result is 9000.
            Table(null, Dead, "JOBNAME", "DATA", "CIMDATRM", null, "JOBNAME", "DATA");

            Assert.Equal(9000, Status("CIMDATRM", "data").Code);
        }
    }
}
