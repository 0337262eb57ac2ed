using System;
using System.Threading;

namespace CALLAREL.AutoDetect.Console
{
    class Program
    {
        /// <summary>
        /// Held in a static field so the mutex stays referenced and is not collected while the
        /// process runs.
        /// </summary>
        static volatile Mutex _oneAtATime;
        static AutoDetectConsoleController _controller;

        // verifies no other instance of Sensor Auto-Detect process runs on the machine.
        static private Mutex verifyInstancesOnMachine()
        {
            bool created;
            // The Local\ prefix scopes the name to the current session. created is false when
            // another process already made it, and that is the only check done; ownership is never
            // taken.
            Mutex m = new Mutex(false, @"Local\AutoDetectConsoleMutex", out created);

            if (!created)
            {
                System.Console.WriteLine("Another instance of the Auto Detect Console is running on this machine!" + Environment.NewLine + 
                                         Environment.NewLine + "Only one instance may run at a time.  Aborting this instance.");
                return null;
            }

            return m;
        }

        static void Main(string[] args)
        {
            _oneAtATime = verifyInstancesOnMachine();
            if (_oneAtATime == null)
            {
                // another instance is already running, so this one exits.
                return;
            }

            System.Console.WriteLine("Start: {0}", DateTime.Now);
            _controller = new AutoDetectConsoleController();
            
            try
            {
                // Waited on, so a startup failure, which the controller logs and rethrows, reaches
                // this catch.
                _controller.StartSensorAutoDetectServiceAsync().GetAwaiter().GetResult();
                System.Console.WriteLine("Sensor auto-detection service started.  Enter 'exit' to shut down service.");
            }
            catch(Exception exc)
            {
                System.Console.WriteLine("There was a problem starting sensor auto-detection service.  Check auto-detection console log for details.  Message:  " + exc.Message);
            }

            
            // don't exit until the user says "exit"
            bool isValid = false;
            while (!isValid)
            {
                isValid = true;

                string command = System.Console.ReadLine();
                // No console input (started in the background): serve until the process is ended.
                if (command == null) Thread.Sleep(Timeout.Infinite);

                // The comparison ignores case, so "EXIT" or "Exit" also shuts down.
                if (command.ToLower() == "exit")
                {
                    if (_controller != null)
                    {
                        System.Console.WriteLine("Shutting down sensor auto-detection, please wait...");
                        _controller.StopSensorAutoDetection();
                    }
                    break;
                }

                isValid = false;
                if(!isValid)
                    System.Console.WriteLine("Invalid input.  Enter 'exit' to shut down sensor auto-detection.");
            }
            
            System.Console.WriteLine("Sensor auto-detection shut down.");
        }
    }
}
