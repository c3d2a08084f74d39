/*
 * Starts a command line as another local user through CreateProcessWithLogonW, with the child
 * writing to this console's standard output and error. Main parses the arguments into a user, a
 * password and command text. When /e appears, it first decrypts the password with
 * Symmetrical.DecryptString. It then calls the API with the machine name as the domain and the
 * current directory as the working directory. It closes the returned process and thread handles
 * without waiting for the child, so its own exit code reflects only whether the launch succeeded.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using BribeRo;
using RaltaLia.Properties;

namespace RaltaLia
{
    class RunAs
    {
        //--------------------------------------------------
        // Specify DLLImport
        //--------------------------------------------------
        /**
         *  @brief  Create process for local system account from user account
         *          https://docs.microsoft.com/ja-jp/windows/win32/api/winbase/nf-winbase-createprocesswithlogonw
        */
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateProcessWithLogonW(
            string userName,
            string domain,
            string password,
            uint logonFlags,
            string applicationName,
            string commandLine,
            uint creationFlags,
            IntPtr environment,
            string currentDirectory,
            ref StartupInfo startupInfo,
            out ProcessInformation processInformation
        );
        /**
         * @breif   Get exit code on waiting process
         *          https://docs.microsoft.com/ja-jp/windows/win32/api/processthreadsapi/nf-processthreadsapi-getexitcodeprocess
        */
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetExitCodeProcess(IntPtr process, ref uint exitCode);
        /**
         * @breif   Wait process exit
         *          https://docs.microsoft.com/ja-jp/windows/win32/api/synchapi/nf-synchapi-waitforsingleobject
        */
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        /**
         * @breif   Gets a handle to the specified standard device
         *          https://docs.microsoft.com/en-us/windows/console/getstdhandle
        */
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetStdHandle(IntPtr handle);
        /**
         * @breif   Close handle for process or thread
         *          https://docs.microsoft.com/en-us/windows/win32/api/handleapi/nf-handleapi-closehandle
        */
        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        //--------------------------------------------------
        // Constant value
        //--------------------------------------------------
        /*! @breif  Infinite time */
        public const uint Infinite = 0xFFFFFFFF;
        /*! @breif  StartProcess flags: Define handling of stdin etc. */
        public const int Startf_UseStdHandles = 0x00000100;
        /*! @breif  Standard output handle of windwos docs */
        public const int StdOutputHandle = -11;
        /*! @breif  Standard error handle of windwos docs */
        public const int StdErrorHandle = -12;

        //--------------------------------------------------
        // Define struct
        //--------------------------------------------------
        /*! @brief  Startup information of process */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct StartupInfo
        {
            public int      cb;
            public String   reserved;
            public String   desktop;
            public String   title;
            public int      x;
            public int      y;
            public int      xSize;
            public int      ySize;
            public int      xCountChars;
            public int      yCountChars;
            public int      fillAttribute;
            public int      flags;
            public UInt16   showWindow;
            public UInt16   reserved2;
            public IntPtr   reserved3;
            /// <summary>
            /// This stays zero, because Main sets only the output and error handles.
            /// </summary>
            public IntPtr   stdInput;
            public IntPtr   stdOutput;
            public IntPtr   stdError;
        }

        /*! @brief  Infomation result of process */
        internal struct ProcessInformation
        {
            /// <summary>
            /// These are filled by CreateProcessWithLogonW on success, and Main uses them only to
            /// close the handles.
            /// </summary>
            public IntPtr   process;
            public IntPtr   thread;
            public int      processId;
            public int      threadId;
        }

        //--------------------------------------------------
        // [Entry]
        //--------------------------------------------------
        [STAThread]
        static void Main(string[] args)
        {
            // Check arguments
            if (args.Length < 3)
            {
                // Get current culture
                string culture = CultureInfo.CurrentCulture.Name;
                // Display message
                switch(culture)
                {
                    // The resource texts store line breaks as a literal backslash-n, which is
                    // turned into real newlines here. Only the exact culture name "ja-JP" gets the
                    // Japanese text, and every other culture gets English.
                    case "ja-JP": Console.WriteLine(Resources.ja.Replace("\\n", Environment.NewLine)); break;
                    default     : Console.WriteLine(Resources.en.Replace("\\n", Environment.NewLine)); break;
                }
                // The usage path exits with code 0. The count includes options, so "/e user pass"
                // passes this check while leaving the command text empty.
                Environment.Exit(0);
            }

            // Initialize struct
            var info = new StartupInfo();
            // cb must hold the marshaled size of the structure so the API can tell which layout it
            // was given.
            info.cb         = Marshal.SizeOf(info);
            info.reserved   = null;
            // STARTF_USESTDHANDLES makes the child use the stdOutput and stdError handles below,
            // which are this console's own handles.
            info.flags      = info.flags | Startf_UseStdHandles;
            info.stdOutput  = GetStdHandle(new IntPtr(StdOutputHandle));
            info.stdError   = GetStdHandle(new IntPtr(StdErrorHandle));
            var pInfo       = new ProcessInformation();

            // Prepare variable
            var argv         = "";          // <argument> of command
            var user         = "";          // <username>
            // Using the local machine name as the domain means the user name is resolved as a
            // local account.
            var domain       = Environment.MachineName;
            var password     = "";          // <password>
            var curDir       = Directory.GetCurrentDirectory();     // Current path
            var useEncrypted = false;           // true=/e exists, false=Not exist
            var count        = 0;

            // Loop of analyze argument
            for(var i = 0; i < args.Length; i++)
            {
                // Options are recognized only before the user name, while count is 0. After that,
                // an argument starting with '/' is taken as the password or as command text.
                // Unknown option letters are ignored, and a lone "/" has length 1, so it becomes
                // the user name.
                if(count == 0 && args[i].Length > 1 && args[i][0] == '/')
                {
                    // Option
                    switch(args[i][1])
                    {
                        // /e --> use encrypted
                        case 'E':
                        case 'e':
                            useEncrypted = true;
                            break;
                    }
                }
                else
                {
                    // 1st argument is <username>
                    // 2nd argument is <password>
                    // 3rd and later are <arguments>
                    switch(count)
                    {
                        case 0  : user      = args[i]; break;
                        case 1  : password  = args[i]; break;
                        case 2  : argv      =       args[i]; break;
                        // For example, "user pass cmd /c dir" gives argv "cmd /c dir". Arguments
                        // are rejoined with single spaces and no quotes are added back.
                        default : argv      = argv + " " + args[i]; break;
                    }
                    ++count;
                }
            }

            // Check use encryption
            if (useEncrypted == true)
            {
                // Decrypt password string
                password = BribeRo.Symmetrical.DecryptString(password, "SHARED_KEY_PLACEHOLDER");
            }

            // CreateProcessWithLogon
            try
            {
                // logonFlags 1 is LOGON_WITH_PROFILE, so the user's profile is loaded. A null
                // applicationName makes the first token of argv name the program to run.
                if (!CreateProcessWithLogonW(user, domain, password, 1, null, argv, 0x00000000, 0x00000000000, curDir, ref info, out pInfo))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch (Exception e)
            {
                // On failure, the Win32 error text is printed and the exit code becomes 1.
                // Execution then still reaches the CloseHandle calls, where pInfo holds zero
                // handles.
                Console.WriteLine(e.ToString());
                Environment.ExitCode = 1;
            }

            // Close
            CloseHandle(pInfo.process);
            // Closing the handles does not stop the child, which keeps running after this program
            // returns.
            CloseHandle(pInfo.thread);
        }
    }
}
