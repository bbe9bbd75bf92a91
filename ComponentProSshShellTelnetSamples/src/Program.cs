/*
 * Runs an interactive command loop over SSH. Server, user name and password come from the
 * command-line arguments by position, and any that are missing are prompted for on the console. It
 * then connects, authenticates and opens a shell, and sends each console line to the shell and
 * prints what comes back until the client is no longer connected. A caught exception returns 1,
 * and the finally block disconnects the client on both exits.
 */
using System;
using ComponentPro.Net.Terminal;

namespace ComponentProSshShellTelnetSamples
{
    public class ConsoleRemoteExec
    {
        /// <summary>
        /// The usage text prints only when no arguments are given, and the run then goes on with
        /// prompts.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // Write product information
            Console.WriteLine("ComponentPro Simple Remote Exec");

            // Write usage information
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: ConsoleRemoteExec [server [user [password]]]");
                Console.WriteLine();
            }

            Console.WriteLine("You should not send commands that require user interaction.");

            Console.WriteLine();

            // Accept server arg.
            string server;
            if (args.Length > 0)
                server = args[0];
            else
            {
                Console.Write("Server: ");
                server = Console.ReadLine();
            }

            // Accept user name arg.
            string user;
            // Arguments are positional, so with two arguments, such as "srv usr", only the
            // password is prompted.
            if (args.Length > 1)
                user = args[1];
            else
            {
                Console.Write("User Name: ");
                user = Console.ReadLine();
            }

            // Accept password arg.
            string password;
            if (args.Length > 2)
                password = args[2];
            else
            {
                Console.Write("Password: ");
                password = Console.ReadLine();
            }

            // Create an instance of SshClient.
            SshClient client = new SshClient();
            // The order is Connect, then Authenticate, then CreateShell, and a failure in any of
            // them reaches the catch before the loop starts.
            try
            {
                // Connect to the server.
                client.Connect(server);

                // Authenticate the user.
                client.Authenticate(user, password);

                // Create a shell.
                TerminalShell shell = client.CreateShell(true);

                // Set shell timeout.
                shell.Timeout = 25000;

                // Execute commands sent from the user
                while (client.IsConnected)
                {
                    Console.Write("Command: ");
                    string command = Console.ReadLine();
                    shell.WriteCommand(command);
                    string response = shell.ReadToEnd();
                    Console.Write(response);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("\nAn exception occurred: {0}", ex.Message);
                return 1;
            }
            finally
            {
                // Disconnect.
                client.Disconnect();
            }
            // Reached only when IsConnected turns false and the loop ends.
            return 0;
        }
    }
}
