/*
 * Runs the tool only if this process can take a machine-wide named mutex, then passes the
 * command-line arguments to WToolRunner and returns its result as the exit code. A second
 * instance, or any exception, returns -1 instead.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace weldaVo.Work.Tools
{
    static class Program
    {
        #region Fields
        /// <summary>
        /// The Global\ prefix puts the name in the machine-wide kernel namespace, so instances
        /// started in other user sessions find the same mutex.
        /// </summary>
        static Mutex _mutex = new Mutex(true, @"Global\{F3FFB082-238D-49AC-AAA3-BB239DB1F8EA}");
        #endregion

        #region Private methods

        /// <summary>
        /// Makes up to three attempts without waiting. .NET treats an abandoned mutex as acquired,
        /// so the code releases it and tries again. Three abandonments in a row, or any other
        /// exception, return false.
        /// </summary>
        private static Boolean IsSingleton()
        {
            Boolean singleton = false;
            for (Int32 cnt = 0; cnt < 3; cnt++)
            {
                try
                {
                    singleton = _mutex.WaitOne(TimeSpan.Zero, true);
                }
                catch (AbandonedMutexException)
                {
                    Trace.WriteLine("encountered AbandonedMutexException, re-try");
                    _mutex.ReleaseMutex();
                    continue;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                break;
            }
            return singleton;
        }
        #endregion

        #region Main
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static Int32 Main(String[] args)
        {
            Int32 retResult = 0;
            Boolean singleton = false;
            try
            {
                singleton = IsSingleton();
                if(singleton)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    WToolRunner tool = new WToolRunner();
                    retResult = tool.Execute(args);
                }
                else
                {
                    Trace.WriteLine("abort, reason: another instance is running");
                    retResult = -1;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                retResult = -1;
            }
            finally
            {
                // Releases the mutex only when it was acquired, because ReleaseMutex throws on a
                // mutex the thread does not own.
                if (singleton)
                    _mutex.ReleaseMutex();
            }
            return retResult;
        }
        #endregion

    }
}
