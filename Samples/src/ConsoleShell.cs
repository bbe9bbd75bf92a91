using System;
using ComponentPro.Net.Terminal;

namespace Samples
{
	/// <summary>
	/// This simple console application demonstrates how to use the SSH component to
	/// connect to an SSH server, login, and simulate a shell session using the
	/// client's Shell commands.
	/// </summary>
	public class ConsoleShell
	{
		[STAThread]
		public static int Main(string[] args)
		{
			Console.WriteLine("ComponentPro Simple Shell");
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: ConsoleShell [server [user [password]]]");
                Console.WriteLine();
            }
            // Commands that wait for user input would block the read until the response timeout
            // expires.
            Console.WriteLine("You should not send commands that require user interaction.");
            Console.WriteLine();

			// Get sign in parameters
			string server = null;
            // Each missing command-line argument is prompted for in order, so one or two arguments
            // may be given and the rest typed in.
            if (args.Length > 0)
                server = args[0];
            else
            {
                Console.Write("Server: ");
                server = Console.ReadLine();
            }

			string user = null;
            if (args.Length > 1)
                user = args[1];
            else
            {
                Console.Write("User Name: ");
                user = Console.ReadLine();
            }

			string password = null;
            if (args.Length > 2)
                password = args[2];
            else
            {
                Console.Write("Password: ");
                password = Console.ReadLine();
            }

			SshClient c = new SshClient();
			try
			{
				// Connect to SSH server
				c.Connect(server);

				// Authenticate with password
				c.Authenticate(user, password);

                // Set a longer response timeout
                c.Timeout = 25000;  // 25 seconds - but make sure the server is responding to our shell commands quickly.

                // Create a terminal shell with the remote session echo turned on
                TerminalShell shell = c.CreateShell(true);

                while (c.IsConnected)
                {
                    // Get the shell command to execute remotely
                    Console.Write("Shell command: ");
                    string command = Console.ReadLine();

                    // Write the command
                    shell.WriteCommand(command);

                    // Read the response from SSH Server using shell prompt detection
                    string response = shell.ReadToEnd();
                    // A null response is taken as the end of the session, so the loop stops
                    // instead of writing further commands to a shell that no longer answers.
                    if (response == null)
                        break;

                    // Display the response
                    Console.Write(response);
                }

                Console.WriteLine("\nConnection has been closed");
			}
			catch (Exception ex)
			{
				Console.WriteLine("\nAn exception occurred: {0}", ex.Message);
				// Exit code 1 marks a failed connection, sign in or session, while 0 means the
				// loop ended normally.
				return 1;
			}
			finally
			{
				// Runs on every path, including after an exception, so the client is always
				// disconnected before the process exits.
				c.Disconnect();
			}

			return 0;
		}
	}
}
