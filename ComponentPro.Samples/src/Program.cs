/*
 * Lists one remote SFTP directory from the command line. Main turns the first argument into a URI
 * to get host, port, credentials and path, prompts for any missing credentials, connects and
 * authenticates, then changes to the path and lists it. Listing runs either by walking the
 * collection ListDirectory returns or by a ListItemReceived handler that prints each item as it
 * arrives. Both routes print through ShowItemInfo, which raises the shared _count that is reported
 * once listing ends.
 */
using System;
using ComponentPro.Net;
using ComponentPro.IO;
using ComponentPro.Diagnostics;

namespace ComponentPro.Samples
{
    /// <summary>
    /// Display files and subdirectories on SFTP server. 
    /// </summary>
    /// <example> SftpList username:password@hostname:port/ftp-path </example>
    class Program
    {
        /// <summary>
        /// Raised by ShowItemInfo and read after listing; it is never reset, which fits the single
        /// listing done per run.
        /// </summary>
        static int _count = 0; 

        [STAThread]
        static void Main(string[] args)
        {
            bool showHelp = false;

            bool useEvent = false; 

            if (args.Length < 1)
            {
                showHelp = true;
            }
            else
            {
                // Starts at 1 because args[0] is the server address; any option other than /i or
                // /l shows the help text.
                for (int count = 1; count < args.Length; count++)
                {
                    string arg = args[count]; 
                    switch (arg)
                    {
                        case "/i":
                            useEvent = true;
                            break;
                        case "/l":
                            // Trace output goes to SftpList.log in the application's base
                            // directory.
                            XTrace.Listeners.Add(new UltimateTextWriterTraceListener(AppDomain.CurrentDomain.BaseDirectory + @"SftpList.log"));
                            break;
                        default:
                            showHelp = true;
                            break;
                    }
                }
            }

            if (showHelp)
            {
                Console.WriteLine("Display a list of files and subdirectories on SFTP server\r\n");
                Console.WriteLine(@"SftpList [username:[password]@]hostname:port/ftppath [/i] [/l]");
                Console.WriteLine(@"   [username:[password]@]");
                Console.WriteLine(@"          Specifies username and password to authenticate to the SFTP server.");
                Console.WriteLine(@"   hostname");
                Console.WriteLine(@"          Specifies the SFTP server name or IP address.");
                Console.WriteLine(@"   port");
                Console.WriteLine(@"          Specifies the SFTP port. i.e 21");
                Console.WriteLine(@"   ftppath");
                Console.WriteLine(@"          Specifies the remote path on the server.");
                Console.WriteLine(@"   [/i]   Show SFTP items instantly - using the ListItemReceived event.");
                Console.WriteLine(@"   [/l]   Create a communication log file.");
                Console.WriteLine(@" ");
                Console.WriteLine(@"   i.e: SftpList test:test@demo.sftpserver.example/pub/");
                return; 
            }


            // Prefixing the scheme lets Uri split the argument, so "test:test@host/pub/" gives
            // UserInfo "test:test", Host "host" and AbsolutePath "/pub/"; this line is outside any
            // try block.
            Uri ftpAddr = new Uri("sftp://" + args[0]); 

            string userName;
            string password = null;

           // A Port of -1 means the address gave no port, so 22 is used.
           int port = ftpAddr.Port == -1 ? 22 : ftpAddr.Port; 

            // Get user
            if (ftpAddr.UserInfo.Length == 0)
            {
                Console.Write("Username: ");
                userName = Console.ReadLine();
            }
            else
            {
                // "user:pass" yields both values; "user" alone leaves password null, so it is
                // prompted for below.
                string[] strs = ftpAddr.UserInfo.Split(':');
                userName = strs[0];
                if (strs.Length > 1)
                {
                    password = strs[1];
                }
            }

            // Ask for password if it's not specified
            if (password == null)
            {
                Console.Write("Password: ");
                password = Console.ReadLine();
                // Empty input becomes null, which is what Authenticate receives as no password.
                if (password.Length == 0) password = null; // No password
            }

            Sftp ftp = new Sftp();

            try
            {
                ftp.Connect(ftpAddr.Host, port); 
                ftp.Authenticate(userName, password); 
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to connect to {0}:{1}. Error: {2}", ftpAddr.Host, port, ex.Message);
                // Disconnect is also reached when Connect itself threw.
                ftp.Disconnect();
                return;
            }

            // Change the working directory  
            try
            {
                // Later listings take no path, so they list whatever directory this call makes
                // current.
                ftp.SetCurrentDirectory(ftpAddr.AbsolutePath);
                Console.WriteLine(" SFTP server: {0}:{1}\r\n", ftpAddr.Host, port);
                Console.WriteLine(" Directory of {0}\r\n", ftpAddr.AbsolutePath);

                if (!useEvent)
                {
                    ListDirectory(ftp);
                }
                else
                {
                    // The handler must be attached before listing starts, since items are printed
                    // while ListDirectory is still running.
                    ftp.ListItemReceived += new SftpListItemReceivedEventHandler(ftp_ListItemReceived); 
                    ListDirectoryWithEvent(ftp);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to list contents of {0}. Check if the path is correct. Error: {1}", ftpAddr.AbsolutePath, ex.Message);
            }

            ftp.Disconnect();
        }

        /// <summary>
        /// Use ListDirectory method
        /// </summary>
        static void ListDirectory(Sftp ftp)
        {
            // Every entry, including "." and "..", is printed in the order returned.
            SftpFileInfoCollection files = (SftpFileInfoCollection)ftp.ListDirectory();
            foreach (SftpFileInfo file in files)
            {
                ShowItemInfo(file); 
            }
            Console.WriteLine("{0} items found.", _count);
        }

        /// <summary>
        /// Show item info
        /// </summary>
        static void ShowItemInfo(SftpFileInfo item)
        {
            // Permissions are printed in octal and padded to at least three digits. For
            // example, a value of 420 prints "644".
            Console.Write(Convert.ToString((int)item.Permissions, 8).PadLeft(3, '0') + " ");
            // The "u" format ends in seconds and a trailing Z; keeping 16 characters leaves only
            // the date, hour and minute.
            Console.Write(item.LastWriteTime.ToString("u").Substring(0, 16));
            // Right-aligns sizes in a 10-character column so the names line up.
            Console.Write(FormatSize(item.Length).PadLeft(10, ' '));
            Console.Write(" {0}", item.Name);
            Console.WriteLine();
            // "." and ".." are printed but left out of the item count.
            if (item.Name != "." && item.Name != "..") _count++; 
        }

        /// <summary>
        /// Use ListItemReceived event
        /// </summary>
        static void ftp_ListItemReceived(object sender, SftpListItemReceivedEventArgs e)
        {
            ShowItemInfo(e.File); 
        }

        /// <summary>
        /// Use event
        /// </summary>
        static void ListDirectoryWithEvent(Sftp ftp)
        {
            // The returned list is ignored; output comes from the handler during this call.
            ftp.ListDirectory();
            Console.WriteLine("{0} items found.", _count);
        }

        /// <summary>
        /// Formats a file size for display.
        /// </summary>
        /// <param name="size">An byte value to be formatted.</param>
        public static string FormatSize(long size)
        {
            // Sizes under 1024 print as whole bytes, e.g. 0 gives "0 B".
            if (size < 1024L)
                return size + " B";
            // The "#.#" pattern keeps at most one decimal and drops a zero one, so 1536 gives "1.5
            // KB" and 2048 gives "2 KB".
            if (size < 1048576)
                return string.Format("{0:#.#} KB", size / (float)1024);
            // From 1073741824 bytes up the value is shown in GB, e.g. 1610612736 gives "1.5 GB".
            if (size >= 1073741824)
                return string.Format("{0:#.#} GB", size / (float)1024 / 1024 / 1024);
            // Only sizes from 1048576 up to just under 1 GB reach this line.
            return string.Format("{0:#.#} MB", size / (float)1024 / 1024);
        }
    }
}
