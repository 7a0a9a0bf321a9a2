/*
 * Runs external commands for installer custom actions and appends their timestamped output to a
 * text log. ProcessResults holds one run's command, captured stdout and stderr lines, exit code,
 * times and any exception. CustomAction opens an appending log in its constructor. Execute starts
 * a hidden process whose asynchronous output handlers collect lines into two static lists, then
 * copies those lists into the ProcessResults and clears them. DumpResults writes everything to the
 * log. The static lists are shared by every CustomAction instance, and the log stays open until
 * Dispose or SetLogfile closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace Garbenia.Install
{
    /// <summary>
    /// Filled in by CustomAction.Execute; each captured output line is paired with the local time
    /// its event arrived.
    /// </summary>
    public class ProcessResults
    {
        public ProcessResults()
        {
            _stdout = new List<KeyValuePair<DateTime, String>>();
            _stderr = new List<KeyValuePair<DateTime, String>>();
            // Stays -1 when the exit code can't be read, for example when the process never
            // started or was still running after a timed wait.
            _exitCode = -1;
        }

        private String _cmd = string.Empty;
        public String Command
        {
            get { return _cmd; }
            set { _cmd = value; }
        }

        private String _args = string.Empty;
        public String Arguments
        {
            get { return _args; }
            set { _args = value; }
        }

        private List<KeyValuePair<DateTime, String>> _stdout;
        public List<KeyValuePair<DateTime, String>> stdout
        {
            get { return _stdout; }
            set { _stdout = value; }
        }

        private List<KeyValuePair<DateTime, String>> _stderr;
        public List<KeyValuePair<DateTime, String>> stderr
        {
            get { return _stderr; }
            set { _stderr = value; }
        }

        private Exception _exception;
        public Exception Exception
        {
            get { return _exception; }
            set { _exception = value; }
        }

        private Int32 _exitCode;
        public Int32 ExitCode
        {
            get { return _exitCode; }
            set { _exitCode = value; }
        }

        private DateTime _startTime;
        public DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        private DateTime _exitTime;
        public DateTime ExitTime
        {
            get { return _exitTime; }
            set { _exitTime = value; }
        }
    }

    public class CustomAction : IDisposable
    {
        /// <summary>
        /// Separator written after every run's log entry and by WriteEndOfLine.
        /// </summary>
        private static string _endOfLine = "--------------------  End of Section  --------------------";
        private StreamWriter _logStream;

        /// <summary>
        /// Defaults to a file in the user's temp folder; because the file is opened for append,
        /// successive instances add to the same log.
        /// </summary>
        public CustomAction()
        {
            string logfile = Path.Combine(Path.GetTempPath(), "CustomActionLog.txt");
            SetLogfile(logfile);

        }

        public CustomAction(string logfile)
        {
            SetLogfile(logfile);
        }

        /// <summary>
        /// Flushes and closes any current log before opening the new one. FileMode.Append creates
        /// the file if needed and writes at its end. The writer isn't auto-flushed, so text from
        /// WriteLine may stay buffered until a flush, Close or Dispose.
        /// </summary>
        public void SetLogfile(string logfile)
        {
            if (_logStream != null)
                 {
                _logStream.Flush();
                _logStream.Close();
                 }
                 
            //Append to one log file
            _logStream = new StreamWriter(new FileStream(logfile, FileMode.Append));
        }

        /// <summary>
        /// args is a composite format string, so literal braces in it must be written doubled.
        /// </summary>
        public void WriteLine(string args, params object[] p)
        {
            _logStream.WriteLine(string.Format(args, p));
        }

        public void WriteEndOfLine()
        {
            _logStream.WriteLine(_endOfLine);
        }

        /// <summary>
        /// Expects "command|arguments" in one string. Text after a second '|' is ignored, and a
        /// string with no '|' throws IndexOutOfRangeException. Returns the process exit code.
        /// </summary>
        public int DeferredShellExecute(string delimitedArgs)
        {
            string[] cmds = delimitedArgs.Split(new char[] {'|'});
            return ShellExecute(cmds[0], cmds[1]);
        }

        /// <summary>
        /// Same split as DeferredShellExecute, but the exit code is discarded.
        /// </summary>
        public void RollbackShellExecute(string delimitedArgs)
        {
            string[] cmds = delimitedArgs.Split(new char[] { '|' });
            ShellExecute(cmds[0], cmds[1]);
        }

        public int ShellExecute(string command, string arguments)
        {
            // Waits up to 60 seconds for the process.
            return ShellExecute(command, arguments, 60000);
        }

        /// <summary>
        /// A waitTimeMS of zero waits without limit (see Execute); the result is also written to
        /// the log before returning.
        /// </summary>
        public int ShellExecute(string command, string arguments, int waitTimeMS)
        {
            ProcessResults results = Execute(command, arguments, waitTimeMS);
            DumpResults(results, _logStream);
            return results.ExitCode;
        }

        public int ShellExecute(string command, string arguments, int waitTimeMS, out ProcessResults results)
        {
            results = Execute(command, arguments, waitTimeMS);
            DumpResults(results, _logStream);
            return results.ExitCode;
        }


        /// <summary>
        /// All stdout lines are written before any stderr lines, so the interleaving of the two
        /// streams shows only in the timestamps. An exception message is stamped with the exit
        /// time. Flushing here gets each run's entry to the file even though the log stays open.
        /// </summary>
        private void DumpResults(ProcessResults results, StreamWriter output)
        {
            output.WriteLine("{0}: Starting command '{1} {2}'", results.StartTime.ToShortDateMilliseconds(), results.Command, results.Arguments);

            foreach (KeyValuePair<DateTime, String> pair in results.stdout)
            {
                output.WriteLine("{0}: {1}", pair.Key.ToShortDateMilliseconds(), pair.Value);
            }

            foreach (KeyValuePair<DateTime, String> pair in results.stderr)
            {
                output.WriteLine("{0}: {1}", pair.Key.ToShortDateMilliseconds(), pair.Value);
            }

            if (results.Exception != null)
            {
                output.WriteLine("{0}: {1}", results.ExitTime.ToShortDateMilliseconds(), results.Exception.Message);
            }

            output.WriteLine("{0}: Command exited with value {1}", results.ExitTime.ToShortDateMilliseconds(), results.ExitCode);

            output.WriteLine(_endOfLine);
            output.Flush();
        }

        /// <summary>
        /// Shared across all instances and calls: the output handlers append here, and Execute
        /// moves the contents into each ProcessResults and then clears them. They are created
        /// lazily by the handlers, so they stay null until some process writes a non-empty line.
        /// </summary>
        static List<KeyValuePair<DateTime, String>> _Execute_stdout;
        static List<KeyValuePair<DateTime, String>> _Execute_stderr;


        /// <summary>
        /// Failures to start or wait are stored in results.Exception rather than thrown, so callers
        /// only see them in the log or the returned object.
        /// </summary>
        private ProcessResults Execute(string command, string arguments, int waitTimeMS)
        {
            ProcessResults results = new ProcessResults();
            Process p = new Process();

            p.StartInfo.FileName = command;
            p.StartInfo.Arguments = arguments;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Redirecting output requires UseShellExecute to be false, so the command is started
            // directly as an executable, not through file associations.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;

            p.OutputDataReceived += new DataReceivedEventHandler(proc_OutputDataReceived);
            p.ErrorDataReceived += new DataReceivedEventHandler(proc_ErrorDataReceived);

            results.Command = command;
            results.Arguments = arguments;

            try
            {
                results.StartTime = DateTime.Now;

                p.Start();

                p.BeginOutputReadLine();
                p.BeginErrorReadLine();

                // Zero means wait indefinitely.
                if (waitTimeMS == 0)
                {
                    p.WaitForExit();
                }
                else
                {
                    // If the timed wait expires, control moves on with the process possibly still
                    // running.
                    if (p.WaitForExit(waitTimeMS))
                        p.WaitForExit(); // the output events may still be running
                }
            }
            catch (Exception exp)
            {
                results.Exception = exp;
            }

            // ExitCode and ExitTime throw when the process never started or hasn't exited; the
            // exit time then falls back to now and ExitCode keeps its -1.
            try
            {
                results.ExitCode = p.ExitCode;
                results.ExitTime = p.ExitTime;
            }
            catch
            {
                results.ExitTime = DateTime.Now;
            }

            p.Dispose();

            // Clearing after the copy leaves the shared lists empty for the next run.
            if (_Execute_stdout != null)
            {
                foreach (KeyValuePair<DateTime, String> pair in _Execute_stdout)
                {
                    results.stdout.Add(pair);
                }
                _Execute_stdout.Clear();
            }

            if (_Execute_stderr != null)
            {
                foreach (KeyValuePair<DateTime, String> pair in _Execute_stderr)
                {
                    results.stderr.Add(pair);
                }

                _Execute_stderr.Clear();
            }

            return results;
        }

        /// <summary>
        /// Empty lines and the null that marks end of stream are dropped, so blank stderr lines
        /// never reach the log.
        /// </summary>
        private void proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                if( _Execute_stderr == null )
                {
                    _Execute_stderr = new List<KeyValuePair<DateTime, string>>();
                }

                _Execute_stderr.Add(new KeyValuePair<DateTime, string>(DateTime.Now, e.Data));
            }
        }

        /// <summary>
        /// Same filtering as the stderr handler, for standard output.
        /// </summary>
        private void proc_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                if (_Execute_stdout == null)
                {
                    _Execute_stdout = new List<KeyValuePair<DateTime, string>>();
                }

                _Execute_stdout.Add(new KeyValuePair<DateTime, string>(DateTime.Now, e.Data));
            }
        }

        private void DebugListen()
        {
            Stream stream = new MemoryStream();
            TextWriterTraceListener twList = new TextWriterTraceListener(stream);
            Trace.Listeners.Add(twList);
            byte[] array = new byte[stream.Length];
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(array, 0, (int)stream.Length);
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            string foo = encoding.GetString(array);
        }

        /// <summary>
        /// After this the log writer is closed and further writes through this instance fail.
        /// </summary>
        public void Dispose()
        {
            if (_logStream != null)
            {
                _logStream.Flush();
                _logStream.Close();
            }
        }
    }
}
