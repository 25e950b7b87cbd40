/*
 * Console entry point: takes a user name and password from the command line, stores them in shared
 * fields that the Abode class reads, builds the session, then waits for Enter.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;

namespace Abode
{
    [StandardModule]
    sealed class Module1
    {
        public static string sUsername;
        public static string sPassword;

        [STAThread]
        public static void Main()
        {
            string[] cmdArgs = Environment.GetCommandLineArgs();
            string sResult;
            // Element 0 of GetCommandLineArgs is the executable path, so exactly two arguments
            // give length 3.
            if (cmdArgs.Length == 3)
            {
                sUsername = cmdArgs[1];
                sPassword = cmdArgs[2];
                var ab = new Abode();
            }
            else
                Console.WriteLine("Command syntax is Abode Username Password");

            Console.WriteLine("Enter Carriage Return to exit");
            sResult = Console.ReadLine();
        }
    }
}
