/*
 * Writes log lines to a file and, when a debugger is attached, to the debug output. Each message
 * is kept or dropped by comparing the level set in the constructor with the message's own level.
 * The four public Log methods check that level and then send the same text to WriteDebugOutput and
 * WriteFileOutput, which both build it through GetFormattedOutput. The file is opened once in the
 * constructor, and every later call writes to that same writer.
 */
using System;
using System.IO;

namespace VelveTix
{
    public class NetworkLogger
    {
        public LogLevel _loglevel;
        StreamWriter _outFile;

        // Logger Constructor
        public NetworkLogger(string Filename, LogLevel HowMuchInfo)
        {
            _outFile = new StreamWriter(Filename);
            // With AutoFlush on, each line reaches the file as soon as it is written rather than
            // when the buffer fills.
            _outFile.AutoFlush = true;
 
            this._loglevel = HowMuchInfo;
        }

        // Reporting of errors
        public void LogError(string source, string errorinfo, string msg)
        {
            // Error is 0, so every level except None (-1) passes; for example, a logger at Warning
            // (1) still records errors.
            if (_loglevel >= LogLevel.Error)
            {
                WriteDebugOutput(source, errorinfo, msg);
                WriteFileOutput(source, errorinfo, msg);
            }
        }

        public void LogWarning(string source, string warninginfo, string msg)
        {
            if (_loglevel >= LogLevel.Warning)
            {
                WriteDebugOutput(source, warninginfo, msg);
                WriteFileOutput(source, warninginfo, msg);
            }
        }

        public void LogInfo(string source, string info)
        {
            if (_loglevel >= LogLevel.Info)
            {
                // Passing an empty msg makes GetFormattedOutput leave out the Problem part.
                WriteDebugOutput(source, info, "");
                WriteFileOutput(source, info, "");
            }
        }

        public void LogVerbose(string source, string info)
        {
            // Only Verbose (3) passes this check.
            if (_loglevel >= LogLevel.Verbose)
            {
                WriteDebugOutput(source, info, "");
                WriteFileOutput(source, info, "");
            }
        }

        private bool IsDebugActive
        {
            get
            {
                return System.Diagnostics.Debugger.IsAttached;
            }
        }

        // PRIVATE MEMBERS:
        // Actually does log reporting to a file as well as the displayoutput
        private void WriteDebugOutput(string source, string info, string msg)
        {
            if (this.IsDebugActive)
                System.Diagnostics.Debug.WriteLine(GetFormattedOutput(source, info, msg));
        }

        private void WriteFileOutput(string source, string info, string msg)
        {
            _outFile.WriteLine(GetFormattedOutput(source, info, msg));
        }

        private string GetFormattedOutput(string source, string info, string msg)
        {
            // For example, source "App", info "x" and msg "" give "Application Name: App,
            // TimeMark: <local time>, Info: x". DateTime.Now is turned into text using the current
            // culture.
            return "Application Name: " + source +
                    ", TimeMark: " + DateTime.Now +
                    ", Info: " + info +
              (string.IsNullOrEmpty(msg) ? "" : ", Problem: " + msg);
        }
    }
}
