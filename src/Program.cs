/*
 * Waits up to about ten seconds for any running process named Fort4 to exit, then extracts
 * fort4.zip from the user's Personal folder into the current working directory and starts
 * Fort4.exe from there. Progress goes to the console and into the shared static buffer logs.
 * ZapiszLogi writes that buffer to a daily log file, while ZapiszLog writes single messages to the
 * same file at once, falling back to the Windows event log if writing fails. Main sets
 * currentDirectory, uploadDirectory and logs before WypakujPliki and RunFort read them. The
 * console waits for a key only when a step failed or an exception was caught.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace F4Updater
{
    class Program
    {
        #region 'p' i 'f'
        /// <summary>
        /// Set in Main from the working directory; the archive is extracted here and Fort4.exe is
        /// started from here.
        /// </summary>
        private static string currentDirectory = null;
        /// <summary>
        /// The Personal special folder, where WypakujPliki looks for the archive.
        /// </summary>
        private static string uploadDirectory = null;
        private static string errorDirName = "Logs";
        private static string errorFileName = "Uploader.log";
        /// <summary>
        /// Collects the run's messages until ZapiszLogi writes them as a single log entry and
        /// clears the buffer.
        /// </summary>
        private static StringBuilder logs = null;
        private static string nl = Environment.NewLine;
        private static string prefix = "-- ";
        #endregion

        static void Main(string[] args)
        {
            try
            {
                // Matches the encoding that ZapiszLog uses for the log file.
                Console.OutputEncoding = Encoding.Default;

                Console.WriteLine("Proszę czekać... trwa inicjowanie aktualizatora. ");
                string tresc = string.Empty;
                logs = new StringBuilder();

                #region Sprawdzam czy Fort jest uruchomiony - jesli tak, to czekam max 10s i rezygnuje
                // Polls once a second, at most ten times: if the process is still there after ten
                // checks, the check below stops the update; if it exits after three seconds, the
                // loop ends early.
                var processList = Process.GetProcessesByName("Fort4");
                int time = 10;
                while (processList != null && processList.Length > 0 && time > 0)
                {
                    time--;
                    Thread.Sleep(1000);
                    processList = Process.GetProcessesByName("Fort4");
                }
                if (processList != null && processList.Length > 0)
                {
                    tresc = "Nie można uruchomić updatera, ponieważ aplikacja Fort4 jest uruchomiona.";
                    // Written straight to the file, because nothing has been buffered yet.
                    ZapiszLog(prefix + tresc);
                    Console.WriteLine(tresc);
                    Console.ReadLine();
                    return;
                }
                #endregion



                // Map path
                tresc = "TRWA AKTUALIZACJA...";
                logs.Append(nl + prefix + tresc + nl);
                Console.WriteLine(tresc);

                // The working directory, not the executable's folder; log files go under the
                // application base directory instead.
                currentDirectory = Directory.GetCurrentDirectory();
                uploadDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                logs.Append(prefix + "Ustalono bieżący folder: " + currentDirectory + nl);
                logs.Append(prefix + "Ustalono lokalizację plików: " + uploadDirectory + nl);

                bool success = false;
                    //Przystępuję do aktualizacji
                    success = WypakujPliki();

                // The application is started only if extraction reported success.
                if (success)
                {
                    //RUN Fort4
                    success = RunFort();
                }

                // The buffer is flushed below on both outcomes, so a failed run still leaves its
                // progress messages in the file.
                if (success)
                {
                    Console.WriteLine("");
                    tresc = "ZAKOŃCZONO!";
                    Console.WriteLine(tresc);
                    logs.Append(prefix + tresc + nl + nl);
                }

                //Zapis logów
                ZapiszLogi();

                //Aby konsola nie znikałą natychmiast po zakończeniu...
                if (!success)
                {
                    // Only the failure path pauses, so the error stays visible; on success the
                    // window closes by itself.
                    Console.WriteLine("");
                    Console.WriteLine("Aby zakończyć, wciśnij dowolny klawisz...");
                    Console.ReadLine();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Flushes the buffered steps first, so in the file they come before the
                    // exception entry.
                    ZapiszLogi();
                    ZapiszLog(ex);
                    Console.WriteLine(ex.Message);
                    Console.ReadLine();
                }
                catch (Exception ex1)
                {
                    Console.WriteLine(ex1.Message);
                    Console.ReadLine();
                }
            }
        }

        /// <summary>
        /// Joins the messages of the exception and each inner exception with " | ": a chain of
        /// three gives "A | B | C". The result is written through the string overload.
        /// </summary>
        private static void ZapiszLog(Exception ex)
        {
            //log o wyjątkach thrown błędach
            if (ex != null)
            {
                try
                {
                    Exception tmp = ex;
                    StringBuilder sb = new StringBuilder();
                    sb.Append(ex.Message);
                    while (tmp.InnerException != null)
                    {
                        sb.Append(" | ");
                        sb.Append(tmp.InnerException.Message);
                        tmp = tmp.InnerException;
                    }
                    ZapiszLog(sb.ToString());
                }
                catch (Exception ex1)
                {
                    try
                    {
                        // Fallback when building or writing the entry fails; errors from the event
                        // log are swallowed, so logging does not throw.
                        EventLog.WriteEntry("Fort4 Updater", ex.Message + " | " + ex1.Message);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }
        private static void ZapiszLog(string tresc)
        {
            try
            {
                // Each entry is a blank line, a line with the timestamp and tag, then the message.
                string append = Environment.NewLine + DateTime.Now.ToString() + " F4Updater" + Environment.NewLine + tresc;

                string path = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, errorDirName);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // One file per day: the name is the short date in the current culture's format
                // followed by "_Uploader.log", and AppendAllText creates the file if it is
                // missing.
                string fileName = Path.Combine(path, DateTime.Now.ToShortDateString() + "_" + errorFileName);
                File.AppendAllText(fileName, append, Encoding.Default);
            }
            catch (Exception ex1)
            {
                try
                {
                    EventLog.WriteEntry("Fort4 Updater", tresc + " | " + ex1.Message);
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Does nothing when the buffer is empty. Clearing afterwards stops the same messages from
        /// being written again by a later call.
        /// </summary>
        private static void ZapiszLogi()
        {
            if (logs != null && logs.Length > 0)
            {
                ZapiszLog(logs.ToString());
                logs.Clear();
            }
        }

        /// <summary>
        /// Returns false only when the archive is missing; exceptions from extraction reach Main's
        /// catch block.
        /// </summary>
        private static bool WypakujPliki()
        {
            string tresc = string.Empty;

            //ZIP files EXTRACT
            tresc = prefix + "Wypakowuję pliki...";
            Console.WriteLine("");
            Console.WriteLine(tresc);

            string plikZipName = "fort4.zip";
            string sourceFilePath = Path.Combine(uploadDirectory, plikZipName);

            logs.Append(tresc + " (" + sourceFilePath + " => " + currentDirectory + ")" + nl);

            if (File.Exists(sourceFilePath))
            {
                ZIP unzipper = new ZIP();
                // Passing false keeps the archive after it has been extracted.
                unzipper.UnZipFiles(sourceFilePath, currentDirectory, false);

                tresc = "Pliki rozpakowane i podmienione.";
                Console.WriteLine(tresc);
                logs.Append(prefix + tresc + nl);
                return true;
            }
            else
            {
                tresc = string.Format("Nie znaleziono folderu z plikami ({0}).", sourceFilePath);
                ZapiszLog(prefix + tresc);
                Console.WriteLine(tresc);
                return false;
            }

        }

        private static bool RunFort()
        {
            //uruchamiam Fort4.exe
            Console.WriteLine("");
            string tresc = prefix + "Uruchamiam Fort4...";
            Console.WriteLine(tresc);
            logs.Append(tresc + nl);

            var process = new Process();
            try
            {
                // CreateNoWindow takes effect only with UseShellExecute off. The updater starts
                // the process without waiting for it and then exits.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = Path.Combine(currentDirectory, "Fort4.exe");
                process.StartInfo.CreateNoWindow = true;

                process.Start();

                logs.Append(prefix + "Aplikacja Fort4 została uruchomiona." + nl);
                return true;
            }
            catch (Exception ex)
            {
                // A failed start returns false, so Main leaves the message on screen and waits for
                // a key.
                logs.Append(prefix + ex.Message);
                Console.WriteLine(ex.Message);
                return false;
            }
        }

    }
}
