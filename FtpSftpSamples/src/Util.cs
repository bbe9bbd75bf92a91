/*
 * Static helpers for a WinForms sample. They store settings as values under one per-user registry
 * subkey, show exception messages in a message box, and grey the Close item of a form's system
 * menu. Registry reads return the caller's default on any exception, and writes silently ignore
 * failures. EnableCloseButton records the chosen state for each form name and hooks Resize once
 * per name, so form_Resize can grey Close again after resizing whenever the stored state is false.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Collections.Generic;

namespace FtpSftpSamples
{
    public static class Util
    {
        [DllImport("User32")]
        private static extern int RemoveMenu(IntPtr hMenu, Int32 nPosition, Int32 wFlags);
        [DllImport("User32")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, Boolean bRevert);
        [DllImport("User32")]
        private static extern Boolean EnableMenuItem(IntPtr hMenu, IntPtr hMenuItem, UInt32 nEnable);
        [DllImport("User32")]
        private static extern IntPtr GetMenuItemID(IntPtr hMenu, Int32 nPos);
        [DllImport("User32")]
        private static extern Int32 GetMenuItemCount(IntPtr hWnd);
        /// <summary>
        /// These flags are the third argument of EnableMenuItem. MF_ENABLED is Int32, so the call
        /// site casts the chosen flag to uint.
        /// </summary>
        private const Int32 MF_ENABLED = 0x00000000;
        private const UInt32 MF_GRAYED = 0x00000001;
        private const UInt32 MF_BYCOMMAND = 0x00000000;

        public static void SaveProperty(string keyName, object value)
        {
            try
            {
                // CreateSubKey opens the key, or creates it if it is absent, so the read methods
                // below can also create it.
                using (RegistryKey softKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\SampleVendor\\Samples\\FtpSftpMultipleThreadsTransferFiles"))
                    softKey.SetValue(keyName, value);
            }
            catch { }
        }

        public static object GetProperty(string keyName, object defaultValue)
        {
            try
            {
                using (RegistryKey softKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\SampleVendor\\Samples\\FtpSftpMultipleThreadsTransferFiles"))
                    return softKey.GetValue(keyName, defaultValue);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static object GetProperty(string keyName)
        {
            return GetProperty(keyName, null);
        }

        /// <summary>
        /// Converting through ToString and int.Parse accepts a DWORD value and a numeric string
        /// alike, so stored "42" gives 42. A missing value yields defaultValue, which parses back
        /// unchanged, and text such as "abc" throws and also returns defaultValue.
        /// </summary>
        public static int GetIntProperty(string keyName, int defaultValue)
        {
            try
            {
                using (RegistryKey softKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\SampleVendor\\Samples\\FtpSftpMultipleThreadsTransferFiles"))
                    return int.Parse(softKey.GetValue(keyName, defaultValue).ToString());
            }
            catch
            {
                return defaultValue;
            }
        }

        public static long GetLongProperty(string keyName, long defaultValue)
        {
            try
            {
                using (RegistryKey softKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\SampleVendor\\Samples\\FtpSftpMultipleThreadsTransferFiles"))
                    return long.Parse(softKey.GetValue(keyName, defaultValue).ToString());
            }
            catch
            {
                return defaultValue;
            }
        }

        public static void ShowError(Exception exc)
        {
            string message;
            // When an inner exception exists, only its message is shown and the outer message is
            // dropped.
            if (exc.InnerException != null)
                message = string.Format("An error occurred: {0}", exc.InnerException.Message);
            else
                message = string.Format("An error occurred: {0}", exc.Message);
            MessageBox.Show(message, "Error");
        }

        public static void ShowError(Exception exc, string msg)
        {
            string message;
            if (exc.InnerException != null)
                message = string.Format("{0}. An error occurred: {1}", msg, exc.InnerException.Message);
            else
                message = string.Format("{0}. An error occurred: {1}", msg, exc.Message);
            MessageBox.Show(message, "Error");
        }

        /// <summary>
        /// The last item of the system menu is taken as Close. Its command ID is passed to
        /// EnableMenuItem, and neither flag selects by position.
        /// </summary>
        private static void EnableCloseButtonInt(System.Windows.Forms.Form form, bool enable)
        {
            IntPtr hMenu = GetSystemMenu(form.Handle, false);
            int menuCount = GetMenuItemCount(hMenu);
            IntPtr closeMenu = GetMenuItemID(hMenu, menuCount - 1);
            EnableMenuItem(hMenu, closeMenu, (uint)(enable ? MF_ENABLED : MF_GRAYED));
        }

        public static void EnableCloseButton(System.Windows.Forms.Form form, bool enable)
        {
            EnableCloseButtonInt(form, enable);
            //add to the dictionary
            if (!_map.ContainsKey(form.Name))
            {
                lock (_map)
                {
                    _map.Add(form.Name, enable);
                    form.Resize += new EventHandler(form_Resize);
                }
            }
            else
            {
                _map[form.Name] = enable;
            }
        }

        private static readonly Dictionary<string, bool> _map = new Dictionary<string, bool>();

        private static void form_Resize(object sender, System.EventArgs e)
        {
            System.Windows.Forms.Form form = (System.Windows.Forms.Form)sender;
            // The stored state is read on every resize. A true state leaves the menu as it is, and
            // a false state greys Close again.
            if (!_map[form.Name])
            {
                EnableCloseButtonInt(form, false);
            }
        }
    }
}
