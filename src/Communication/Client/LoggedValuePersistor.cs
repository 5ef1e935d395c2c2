using System;
using System.Collections.Generic;
using System.IO;
using Awesome.Data;
using Awesome.Communication.Data;
using System.Text;

namespace Awesome.Communication.Client
{
    /// <summary>
    /// Buffers logged values in memory and appends them to Data.txt in batches; all buffer and file
    /// access is serialized on _valueBuffer.
    /// </summary>
    static class LoggedValuePersistor
    {
        private const int MaxBufferSize = 0x0A;

        /// <summary>
        /// Serves as the lock object for the buffer and the file.
        /// </summary>
        private static List<string> _valueBuffer = new List<string>();

        private static bool _enableLogging;

        private static string FilePath
        {
            get { return Path.Combine(AdapterSettings.UsedDataDirectory, "Data.txt"); }
        }

        public static bool EnableLogging
        {
            get { return _enableLogging; }
            private set { _enableLogging = value; }
        }


        public static void Start()
        {
            EnableLogging = true;
        }

        public static void Stop()
        {
            EnableLogging = false;

            // there will be no new calls into the componenent
            // but in an error situation there might have been written data lately
            // to the file that was not sent to the server. To prevent this issue
            // we flush the file on Stop.
            lock (_valueBuffer)
            {
                WriteToFile();
            }
        }


        public static void LogValue(TagDefinition tagDefinition, Object value, DateTime timeUtc)
        {
            lock (_valueBuffer)
            {
                // Appended before the size check, so the buffer reaches MaxBufferSize before any
                // write or trim.
                _valueBuffer.Add(LoggedValue.ToLoggerString(tagDefinition, value, timeUtc));

                if (_valueBuffer.Count < MaxBufferSize)
                {
                    return;
                }
                if (EnableLogging)
                {
                    WriteToFile();
                }
                else
                {
                    // While logging is stopped, the oldest entry is dropped so the buffer holds at
                    // most MaxBufferSize - 1 entries.
                    _valueBuffer.RemoveAt(0);
                }
            }
        }

        public static Stream ReadLoggedValues()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }

                // The caller owns the returned stream and must close it; it only reads, so new
                // values can still be written while it is open, but a delete may fail.
                return new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                Log.Error("Error reading data file", ex);
                return null;
            }
        }

        public static void ClearLogs()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }

                lock (_valueBuffer)
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error deleting logger file", ex);
            }
        }

        private static void WriteToFile()
        {
            try
            {
                if (_valueBuffer.Count == 0)
                {
                    return;
                }
                if (String.IsNullOrEmpty(FilePath))
                {
                    return;
                }

                using (TextWriter writer = new StreamWriter(FilePath, true, Constants.Encoding))
                {
                    foreach (String value in _valueBuffer)
                    {
                        writer.WriteLine(value);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error writing data to file", ex);
            }
            finally
            {
                // The buffer is cleared even when the write fails, so those values are lost rather
                // than retried.
                _valueBuffer.Clear();
            }
        }
    }
}
