/*
 * Decides whether a batch command has a restart pending and reports it as the process exit code.
 * Main checks the arguments, the constructor stores them with the configuration file path, and
 * GetStatus builds an Oracle connection from a password held in that configuration.
 * PopulateProcTrack then loads the AT_PROCTRACK rows into a nested map of process id to process
 * name to job type. GetStatus weighs every tracked process against the requested command and type,
 * keeping the highest status code found. PopulateProcTrack must run before that loop, because the
 * loop reads only the map it fills.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using ElredorEPLibrary;

namespace QuavoVel
{
    internal class QuartzRestartStatus
    {
        /// <summary>
        /// Success codes rise with severity, so Math.Max in GetStatus keeps the most serious state
        /// found. The negative error codes are never reached through Math.Max; they are assigned
        /// directly.
        /// </summary>
        enum ReturnCode
        {
            ARGUMENT_MISSING = -9002,
            CANNOT_DETERMINE = -9001,
            NO_RESTART_PENDING = 9000,
            RESTART_PENDING = 9001,
            PROCESS_RUNNING = 9002,
            RESTART_PENDING_FOR_OTHER_TYPE = 9003,
            RESTART_PENDING_FOR_BLOCKING_COMMAND = 9004,
            BLOCKING_COMMAND_RUNNING = 9006
        }
        /// <summary>
        /// Each field is set once in the constructor. The type stays empty when only four arguments
        /// are given.
        /// </summary>
        private readonly string configurationPath = string.Empty;
        private readonly string command = string.Empty;
        private readonly string cubeName = string.Empty;
        private readonly string dataSource = string.Empty;
        private readonly string login = string.Empty;
        private readonly string type = string.Empty;
        /// <summary>
        /// Maps a process id to process name to a data map whose only key is "type", holding the
        /// job name taken from JOBNAME rows.
        /// </summary>
        private readonly Dictionary<int, Dictionary<string, Dictionary<string, string>>> ProcTrackByProcId = new Dictionary<int, Dictionary<string, Dictionary<string, string>>>();

        /// <summary>
        /// Returns the status as the exit code and prints a matching message, so callers can test
        /// the code or read the text.
        /// </summary>
        private static int Main(string[] args)
        {
            int returnCode = (int)ReturnCode.NO_RESTART_PENDING;
            QuartzRestartStatus classInstance;

            if (!ArgsValid(args))
            {
                returnCode = (int)ReturnCode.ARGUMENT_MISSING;
            }
            else
            {
                try
                {
                    classInstance = new QuartzRestartStatus(args);
                    returnCode = classInstance.GetStatus();
                }
                catch (Exception ex)
                {
                    // Any failure while building the instance or reading status, including a
                    // configuration error, becomes CANNOT_DETERMINE.
                    Console.WriteLine(ex.Message);
                    returnCode = (int)ReturnCode.CANNOT_DETERMINE;
                }
            }

            switch (returnCode)
            {
                case (int)ReturnCode.ARGUMENT_MISSING:
                    Console.WriteLine("Usage: [quartz user] [data source] [cube name] [command name] ['data' | 'structure']");
                    break;
                case (int)ReturnCode.NO_RESTART_PENDING:
                    Console.WriteLine("Restart not pending for command");
                    break;
                case (int)ReturnCode.RESTART_PENDING:
                    Console.WriteLine("Restart pending for command");
                    break;
                case (int)ReturnCode.PROCESS_RUNNING:
                    Console.WriteLine("Command is currently running");
                    break;
                case (int)ReturnCode.RESTART_PENDING_FOR_OTHER_TYPE:
                    Console.WriteLine("Restart pending for different type");
                    break;
                case (int)ReturnCode.RESTART_PENDING_FOR_BLOCKING_COMMAND:
                    Console.WriteLine("Restart pending for blocking command");
                    break;
                case (int)ReturnCode.BLOCKING_COMMAND_RUNNING:
                    Console.WriteLine("Blocking command is currently running");
                    break;
                // Reached for CANNOT_DETERMINE and for any code without its own case.
                default:
                    Console.WriteLine("Cannot determine if restart is pending");
                    break;
            }

            return returnCode;
        }

        /// <summary>
        /// Requires at least four arguments. When the cube name in args[2] is CIMSYNCPKBF, in any
        /// case, exactly four are required. For example, five arguments with cube "cimsyncpkbf"
        /// give false.
        /// </summary>
        static bool ArgsValid(string[] args)
        {
            bool retVal = false;
            if (args.Length >= 4)
            {
                retVal = true;
                if (args[2].ToUpper() == "CIMSYNCPKBF")
                {
                    if (args.Length != 4)
                    {
                        retVal = false;
                    }
                }
            }

            return retVal;
        }

        private QuartzRestartStatus(string[] args)
        {
            login = args[0].Trim();
            dataSource = args[1].Trim();
            cubeName = args[2].Trim();
            // The command is uppercased and later matched case-sensitively against PROCNAME as the
            // table stores it.
            command = args[3].Trim().ToUpper();
            if (args.Length > 4)
            {
                // The type is uppercased too, so it only equals stored job names that are already
                // uppercase.
                type = args[4].Trim().ToUpper();
            }

            // configurationPath points to EPBatchFacility.xml,
            //   which is the same folder as the executable
            string appPath = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.ToString();
            configurationPath = Path.Combine(appPath, "EPBatchFacility.xml");
        }

        private int GetStatus()
        {
            int returnCode = (int)ReturnCode.NO_RESTART_PENDING;
            ConfigurationManager configManager = ConfigurationManager.Instance;
            configManager.Initialize(configurationPath);
            // The password is looked up by login and cube name, and is then placed into the
            // connection string.
            string password = configManager.PasswordForKey(login, cubeName);
            string connectionString = String.Format("Data Source={0};User ID={1};Password={2}", dataSource, login, password);

            OracleConnection dbConnection = new OracleConnection(connectionString);
            try
            {
                dbConnection.Open();
                PopulateProcTrack(dbConnection);

                // Processes are visited in dictionary order, but the result does not depend on
                // that order, because each step only raises the code through Math.Max.
                foreach (int procId in ProcTrackByProcId.Keys)
                {
                    if (ProcTrackByProcId[procId].ContainsKey(command))
                    {
                        bool procRunning = false;
                        try
                        {
                            // GetProcessById throws when no process has that id. Any exception
                            // here is treated as the process not running.
                            Process.GetProcessById(procId);
                            procRunning = true;
                        }
                        catch
                        {
                            procRunning = false;
                        }

                        Dictionary<string, string> procTrackData = ProcTrackByProcId[procId][command];

                        // The "type" key is present on every entry that PopulateProcTrack adds. An
                        // empty requested type matches entries whose job name stayed empty.
                        if (procTrackData["type"] == type)
                        {
                            // if same type, it is a restart that applies to me
                            if (procRunning)
                            {
                                // For example, if an earlier entry gave RESTART_PENDING (9001) and
                                // this one is running, the code becomes 9002.
                                returnCode = Math.Max(returnCode, (int)ReturnCode.PROCESS_RUNNING);
                            }
                            else
                            {
                                returnCode = Math.Max(returnCode, (int)ReturnCode.RESTART_PENDING);
                            }
                        }
                        else
                        {
                            // not the same type, so it is a restart that does not apply to me
                            //   but need to see if it blocks me which we do when it is not running
                            if (!procRunning)
                            {
                                // A different type whose process is still alive leaves the result
                                // as it is.
                                returnCode = Math.Max(returnCode, (int)ReturnCode.RESTART_PENDING_FOR_OTHER_TYPE);
                            }
                        }
                        // Every entry is weighed and the highest code wins, so a blocking command
                        // outranks this command's own state and a running process a pending restart.
                    }
                    else
                    {
                        // CimSynch is a blocking command that stops all data restart commands
                        // CimDataUpd is a blocking command for data restart commands of a different type
                        if ((ProcTrackByProcId[procId].ContainsKey("CIMSYNCPKBF"))
                            ||
                            ((ProcTrackByProcId[procId].ContainsKey("CIMDATRM"))
                            &&
                            (type != ProcTrackByProcId[procId]["CIMDATRM"]["type"]))
                            ||
                            ((ProcTrackByProcId[procId].ContainsKey("CIMDATUPD"))
                            &&
                            (type != ProcTrackByProcId[procId]["CIMDATUPD"]["type"])))
                        {
                            // An entry blocks when it is CIMSYNCPKBF of any type, or CIMDATRM or
                            // CIMDATUPD with a type different from ours. For example, with our
                            // type "A" and a CIMDATUPD entry of type "B", a live process gives
                            // 9006 and a dead one gives 9004.
                            try
                            {
                                Process.GetProcessById(procId);
                                returnCode = Math.Max(returnCode, (int)ReturnCode.BLOCKING_COMMAND_RUNNING);
                            }
                            catch
                            {
                                // The process id is no longer alive, so the blocking command is
                                // left waiting for its own restart.
                                returnCode = Math.Max(returnCode, (int)ReturnCode.RESTART_PENDING_FOR_BLOCKING_COMMAND);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Any error in opening, querying or weighing replaces whatever code had built up,
                // so a partial result is never returned.
                returnCode = (int)ReturnCode.CANNOT_DETERMINE;
            }
            finally
            {
                // Runs on success and on failure, so the connection is closed before the code is
                // returned.
                dbConnection.Close();
            }

            return returnCode;
        }

        /// <summary>
        /// Reads every AT_PROCTRACK row and merges rows that share a process id and name into one
        /// entry. The shared map is only added to and never cleared.
        /// </summary>
        private void PopulateProcTrack(OracleConnection dbConnection)
        {
            using OracleCommand selectCmd = dbConnection.CreateCommand();
            selectCmd.CommandText = "SELECT PROCNAME, PROCID, INFOTEXT, INFOID FROM AT_PROCTRACK";

            using OracleDataReader reader = selectCmd.ExecuteReader();
            string procName = string.Empty;
            string infoText = string.Empty;
            string infoID = string.Empty;
            int procId = -1;
            while (reader.Read())
            {
                // Rows without a process name or id are skipped, since neither key could be
                // formed.
                if ((reader["PROCNAME"] == null) || (reader["PROCID"] == null)
                    || (reader["PROCNAME"] is DBNull) || (reader["PROCID"] is DBNull))
                {
                }
                else
                {
                    procName = reader["PROCNAME"].ToString();
                    // A PROCID that cannot convert to an int throws out of this method, and
                    // GetStatus then reports CANNOT_DETERMINE.
                    procId = Convert.ToInt32(reader["PROCID"]);
                    infoText = (reader["INFOTEXT"] == null) ? string.Empty : reader["INFOTEXT"].ToString();
                    infoID = (reader["INFOID"] == null) ? string.Empty : reader["INFOID"].ToString();

                    Dictionary<string, Dictionary<string, string>> procTrackByProcName = new Dictionary<string, Dictionary<string, string>>();
                    Dictionary<string, string> procTrackData = new Dictionary<string, string>();

                    // Existing inner maps are reused, so several rows for the same process and
                    // name update a single entry.
                    if (ProcTrackByProcId.ContainsKey(procId))
                    {
                        procTrackByProcName = ProcTrackByProcId[procId];
                    }
                    else
                    {
                        ProcTrackByProcId.Add(procId, procTrackByProcName);
                    }

                    if (procTrackByProcName.ContainsKey(procName))
                    {
                        procTrackData = procTrackByProcName[procName];
                    }
                    else
                    {
                        procTrackByProcName.Add(procName, procTrackData);
                    }

                    string name = string.Empty;
                    // Only JOBNAME rows supply a job name. Every other row leaves the name empty.
                    if (infoID == "JOBNAME")
                    {
                        name = infoText;
                    }
                    // The first row for an entry always creates "type", possibly empty, and only a
                    // non-empty job name can replace it later. For example, rows (P, 7, "x",
                    // OTHER) then (P, 7, "J1", JOBNAME) give type "" and then "J1". A later
                    // JOBNAME row with empty text keeps "J1", while one with different non-empty
                    // text overwrites it.
                    if (procTrackData.ContainsKey("type"))
                    {
                        if (name != string.Empty)
                        {
                            procTrackData["type"] = name;
                        }
                    }
                    else
                    {
                        procTrackData.Add("type", name);
                    }
                }
            }
            reader.Close();
        }
    }
}
