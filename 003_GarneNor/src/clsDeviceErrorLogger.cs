namespace GarneNor
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Error report logger that writes information into a textfile. Records calling process name, exceptions and respectively datetime.
    /// </summary>
    public class clsDeviceErrorLogger
    {
        /// <summary>
        /// Set once by the static constructor. The log is written to errors\device_error.log next
        /// to the entry assembly.
        /// </summary>
        static string currentApplicationDirectory;
        static string path;

        // The printOutError gets invoked to print out a larger amount of error data
        public static Action<string> printOutError;

        /// <summary>
        /// init logger, check for directort and creates it else
        /// </summary>
        static clsDeviceErrorLogger()
        {
            // This runs on the first use of the class, so the folder exists before the first
            // write.
            currentApplicationDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            path = Path.Combine(currentApplicationDirectory, "errors", "device_error.log");

            testToolPath();
        }

        /// <summary>
        /// writes a message and exception into textfile
        /// </summary>
        public static void logError(Exception ex, string sourceFunctionName, string additionalInfo = "")
        {
            // Checked on every call, so the log can still be written if the folder was removed
            // while the program runs.
            testToolPath();

            // The header names this library's assembly and version, not the application's.
            var assemblyName = Assembly.GetExecutingAssembly().GetName();
            var infoVersion = assemblyName.Version;

            var sb = new StringBuilder();
            sb.AppendLine($"{assemblyName} {infoVersion}");
            sb.AppendLine($"--------------------------------------");
            sb.AppendLine($"Timestamp: {DateTime.Now}");
            sb.AppendLine($"Error in: {sourceFunctionName}");

            if (additionalInfo != "")
            { 
                sb.AppendLine(additionalInfo);
            }

            printExceptionInfo(ex, ref sb);

            sb.AppendLine($"--------------------------------------");

            // Appends to the file, which is created on the first write, and closes it even when
            // the write fails.
            using (StreamWriter sw = new StreamWriter(path, true))
            {
                sw.WriteLine(sb.ToString());
            }

            // The same text also goes to the optional printOutError listener.
            printOutError?.Invoke(sb.ToString());
        }

        public static string LogInfo(string message)
        {
            string guid = Guid.NewGuid().ToString();
            var sb = new StringBuilder();
            sb.Append($"INFO {DateTime.Now}: ");
            sb.AppendLine(message);

            // Does not check the folder itself and relies on the static constructor having created
            // it. Each call writes one "INFO <time>: message" line.
            using (StreamWriter sw = new StreamWriter(path, true))
            {
                sw.Write(sb.ToString());
            }

            return guid;
        }

        public static void SelfTest()
        {
            testToolPath();
        }

        /// <summary>
        /// prints out exception data to stingbuilder, writes inner exception into builder recursively
        /// </summary>
        private static void printExceptionInfo(Exception ex, ref StringBuilder sb)
        {
            sb.AppendLine($"TargetSite: {ex?.TargetSite?.Name}");
            sb.AppendLine($"Line: {GetLineNumber(ex)}");
            sb.AppendLine($"Message: {ex.Message}");
            if (ex.InnerException != null)
            {
                sb.AppendLine($"InnerException:");
                // Each inner exception is written below an "InnerException:" heading, down the
                // whole chain.
                printExceptionInfo(ex.InnerException, ref sb); //recursion
            }
        }

        /// <summary>
        /// gets linenumber from exception (parsed from the formatted stack trace text)
        /// </summary>
        private static int GetLineNumber(Exception ex)
        {
            var lineNumber = 0;
            const string lineSearch = ":line ";
            if (ex.StackTrace != null)
            {
                var index = ex.StackTrace.LastIndexOf(lineSearch);
                if (index != -1)
                {
                    int.TryParse(ex.StackTrace.Substring(index + lineSearch.Length), out lineNumber);
                }

                return lineNumber;
            }
            
            return -1;
        }

        /// <summary>
        /// check and creates dir for logging
        /// </summary>
        static void testToolPath()
        {
            string folder = Path.GetDirectoryName(path);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }
    }
}
