using System;
using ComponentPro.Shell;
using System.Windows.Forms;
 

using Microsoft.Win32;

namespace SshShellTelnetSamples
{
        /// <summary>
        /// Utilities used by the samples.
        /// </summary>
	public static class Util{

                const int MF_BYCOMMAND		= 0;

                const int MF_ENABLED		= 0;
                const int MF_GRAYED			= 1;

                [System.Runtime.InteropServices.DllImport("User32")]
                static extern int RemoveMenu(IntPtr hMenu,int nPosition,int wFlags);

                [System.Runtime.InteropServices.DllImport("User32")]
                static extern IntPtr GetSystemMenu(IntPtr hWnd,bool bRevert);

                [System.Runtime.InteropServices.DllImport("User32")]
                static extern bool EnableMenuItem(IntPtr hMenu,IntPtr hMenuItem,int nEnable);

                [System.Runtime.InteropServices.DllImport("User32")]
                static extern IntPtr GetMenuItemID(IntPtr hMenu,int nPos);

                [System.Runtime.InteropServices.DllImport("User32")]
                static extern int GetMenuItemCount(IntPtr hWnd);
                /// <summary>
                /// save a key:value pair to registry, so you can load it later.
                /// </summary>
                /// <param name="keyName">key name</param>
                /// <param name="value">property value</param>
		public static void SaveProperty(string keyName, Object value){
			// Any registry failure is swallowed, so a setting that cannot be written is simply
			// lost.
			try{
		        	using(RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ComponentPro\Samples\SshClient"))
				key.SetValue(keyName, value);
			}catch{
			}		   
		}

                /// <summary>
                /// load a property
                /// </summary>
                /// <param name="keyName">key name</param>
                /// <param name="defaultValue">default value</param>
                /// <returns>property value</returns>
		public static Object GetProperty(string keyName, Object defaultValue){
			try{
		        	// CreateSubKey opens the key if it exists, so a read also creates an empty key
		        	// on first run.
		        	using(RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ComponentPro\Samples\SshClient"))
				
			  	return key.GetValue(keyName, defaultValue);	
			}catch{
				return defaultValue;
			}		   
		}

                /// <summary>
                /// load a property
                /// </summary>
                /// <param name="keyName">key name</param>
                /// <returns>property value</returns>
                public static Object GetProperty(string keyName){
			return GetProperty(keyName, null);		
		}

                /// <summary>
                /// Load a integer property
                /// </summary>
                /// <param name="keyName">key name</param>
                /// <param name="defaultValue">default value</param>
                /// <returns>integer property value</returns>
                public static int GetIntProperty(string keyName, int defaultValue){
			try{
		        	using(RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ComponentPro\Samples\SshClient"))
				
			  	// The stored value may be a string or a number, so it is rendered as text and
			  	// parsed; a missing name parses the default, and text that is not an integer falls
			  	// back to defaultValue.
			  	return int.Parse(key.GetValue(keyName, defaultValue).ToString());
			}catch{
			  	return defaultValue;
			}
		}

                /// <summary>
                /// Load a Long property
                /// </summary>
                /// <param name="keyName">key name</param>
                /// <param name="defaultValue">default value of the long property.</param>
                /// <returns></returns>
                public static long GetLongProperty(string keyName, long defaultValue){
			try{
		        	using(RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\ComponentPro\Samples\SshClient"))
				
			  	// Same as the integer case; a value outside the long range also ends in
			  	// defaultValue.
			  	return long.Parse(key.GetValue(keyName, defaultValue).ToString());
			}catch{
			  	return defaultValue;
			}
		}

		/// <summary>
		/// Show an error message box.
		/// </summary>
		/// <param name="exc"></param>
		public static void ShowError(Exception exc){
		  // Prefers the inner exception's text, since the outer one usually only wraps it; only
		  // one level is unwrapped.
		  string message = (exc.InnerException != null? exc.InnerException.Message:exc.Message);
		  // Any message containing "Bad message" is replaced with a friendlier guess at its cause.
		  if(message.IndexOf("Bad message") != -1){
		    message = "Item already exists or no permission";
		  }

		  MessageBox.Show(string.Format("An error occurred: {0}", message),"Error");
		}

		/// <summary>
		/// Show an error message box.,
		/// </summary>
		/// <param name="exc">exception that describes the error.</param>
		/// <param name="msg">message to show.</param>
		public static void ShowError(Exception exc, string msg){
		  string message = (exc.InnerException != null? exc.InnerException.Message:exc.Message);
		  if(message.IndexOf("Bad message") != -1){
		    message = "Item already exists or no permission";
		  }
		  MessageBox.Show(string.Format("{0}. An error occurred: {1}", msg, message),"Error");
		}

		/// <summary>
		/// Enable or disable the close button (X) of a form.
		/// </summary>
		/// <param name="form">parent form of the close button</param>
        /// <param name="enable">enable the close button or not.</param>
        public static void EnableCloseButton(Form form, bool enable)                {
                        // Passing false gets the window's own system menu rather than resetting
                        // it; reading form.Handle creates the window handle if it does not exist
                        // yet.
                        IntPtr hSysMenu     = GetSystemMenu(form.Handle, false);
                        int nCnt = GetMenuItemCount(hSysMenu);
                        // Takes the last item of the system menu as the Close command, so this
                        // holds only while Close stays the final entry of the window's standard
                        // system menu.
                        IntPtr hCloseItem = GetMenuItemID(hSysMenu, nCnt-1);
                        // Greying out the Close item also disables the title bar's X button;
                        // MF_BYCOMMAND (0) is implied, so hCloseItem is read as a command ID, not
                        // a position.
                        EnableMenuItem(hSysMenu, hCloseItem, enable? MF_ENABLED:MF_GRAYED);
                }
	}

}
