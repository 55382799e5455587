/*
 * Starts the Windows Forms application as a single instance, using a named mutex created from a
 * shared setting, then runs the main form. It registers both exception handlers before the message
 * loop starts. Both handlers write the message and stack trace to the Windows Application event
 * log, using the assembly name as the source, and ignore any failure while logging.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Utils;

namespace WebClientEngine
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]  
        static void Main()
        {
            // 确保只有一个实例运行
            bool OnlyInstance = false;
            // Starts as null so the finally block closes it only when creation succeeded.
            Mutex localmutex = null;
            try
            {
                // OnlyInstance comes back true only when this call created the named mutex; if
                // another process already holds that name, it is false.
                localmutex = new Mutex(true, Utils.Properties.Settings.Default.LOCAL_MUTEX_ID, out OnlyInstance);
                if (!OnlyInstance)
                {
                    // A second launch exits silently and shows no window.
                    return;
                }
            }
            catch
            {
                // Any failure creating the mutex also ends startup without a message.
                return;
            }

            try
            {
                // 允许命令控制台
                Utils.Helpers.EnableConsole(Properties.Settings.Default.ENABLE_CONSOLE);

                // 异常处理事件
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                // Exceptions from the form's message loop go to this handler; exceptions from
                // other threads go to the AppDomain handler registered above.
                Application.ThreadException += new ThreadExceptionEventHandler(UI_ThreadException);

                Application.EnableVisualStyles();
                // Must run before any window is created; the mutex work above creates none.
                Application.SetCompatibleTextRenderingDefault(false);

                // 启动主窗口
                Application.Run(new mainform());

            }
            catch (Exception exp)
            {
                // Startup failures that escape are reported only as console output.
                Helpers.ToConsole("The program can not start because: {0}", exp.Message);
            }
            finally
            {
                //  释放本实例的互斥事件
                if (localmutex != null)
                {
                    // Closing this process's handle lets a later launch become the only instance
                    // again.
                    localmutex.Close();
                }
            }
        }

        //异常处理事件
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
             try 
             { 
                 // If the thrown object is not an Exception, this cast fails, the empty catch
                 // absorbs it, and nothing is logged.
                 Exception exc = (Exception)e.ExceptionObject; 
                 string errorMsg = "An application error occurred. Please contact the adminstrator with the following information:\n\n"; 
                 string sourceName = Assembly.GetExecutingAssembly().GetName().Name;
                 // Since we can't prevent the app from terminating, log this to the event log. 
                 if (!EventLog.SourceExists(sourceName))
                 { 
                      // Creating a source can fail without sufficient rights; the empty catch then
                      // drops the entry.
                      EventLog.CreateEventSource(sourceName, "Application"); 
                 } 
              // Create an EventLog instance and assign its source. 
                 EventLog myLog = new EventLog(); 
                 myLog.Source = sourceName; 
                 myLog.WriteEntry(errorMsg + exc.Message + "\n\nStack Trace:\n" + exc.StackTrace); 
              } 
              catch (Exception) 
             { 
              } 
        }

        /// <summary>
        /// Once this handler returns, the application keeps running, so the error is only logged.
        /// </summary>
        static private void UI_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            try 
            {
                Exception threadExc = e.Exception;
                string errorMsg = "An application error occurred. Please contact the adminstrator with the following information:\n\n";
                string sourceName = Assembly.GetExecutingAssembly().GetName().Name;
                // Since we can't prevent the app from terminating, log this to the event log. 
                if (!EventLog.SourceExists(sourceName))
                {
                     EventLog.CreateEventSource(sourceName, "Application"); 
                } 
                // Create an EventLog instance and assign its source. 
               EventLog myLog = new EventLog(); 
               myLog.Source = sourceName; 
               myLog.WriteEntry(errorMsg + threadExc.Message + "\n\nStack Trace:\n" + threadExc.StackTrace); 
            } 
            catch (Exception) 
            { 
            } 
        }
    }
}
