/*
 * The Win32 layer through which EngineBridge drives the connection component: it creates and opens
 * the private desktop, starts the component there, lists the desktop's windows, reads each window's
 * controls into a NativePage, fills a text field, presses buttons and asks windows to close. Texts
 * are read with WM_GETTEXT so that another process's controls answer; a text longer than TextCap is
 * read only in part and marked Incomplete. Buttons are pressed and windows closed by posting, so a
 * dialog the component opens in answer never blocks the poll.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Obvito.Portlink.Customer {
    /// <summary>
    /// Holds no state: each member calls straight into user32 or kernel32, and the window handles
    /// it takes may belong to another process.
    /// </summary>
    static class Native {
        /// <summary>
        /// Standard dialog command ids, used as control ids when NativePage looks up buttons and
        /// when Click presses one.
        /// </summary>
        public const int IDOK=1,IDCANCEL=2,IDNO=7;
        /// <summary>
        /// The visible bit of a window style, for testing against the 32-bit value that Style
        /// returns.
        /// </summary>
        public const long WS_VISIBLE=0x10000000L;
        /// <summary>
        /// TextCap bounds the WM_GETTEXT buffer in Read to 16384 characters plus the terminating
        /// null.
        /// </summary>
        const int GWL_STYLE=-16,WM_SETTEXT=0x000C,WM_GETTEXT=0x000D,WM_GETTEXTLENGTH=0x000E,WM_CLOSE=0x0010,BM_CLICK=0x00F5,TextCap=16384;
        /// <summary>
        /// A callback that returns true keeps the enumeration going; both callbacks here always
        /// return true, so every window is visited.
        /// </summary>
        delegate bool EnumProc(IntPtr window,IntPtr parameter);
        /// <summary>
        /// Mirrors STARTUPINFOW: cb must hold the struct size, and lpDesktop names the desktop that
        /// the new process's windows appear on.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct StartupInfo { public int cb; public string lpReserved,lpDesktop,lpTitle; public int dwX,dwY,dwXSize,dwYSize,dwXCountChars,dwYCountChars,dwFillAttribute,dwFlags; public short wShowWindow,cbReserved2; public IntPtr lpReserved2,hStdInput,hStdOutput,hStdError; }
        /// <summary>
        /// Receives the new process's and thread's handles and ids; StartPrivate closes both
        /// handles before returning.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct ProcessInformation { public IntPtr hProcess,hThread; public int dwProcessId,dwThreadId; }

        [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)] public static extern IntPtr CreateDesktopW(string name,IntPtr device,IntPtr devmode,uint flags,uint access,IntPtr attributes);
        [DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)] public static extern IntPtr OpenDesktopW(string name,uint flags,bool inherit,uint access);
        [DllImport("user32.dll",SetLastError=true)] public static extern bool CloseDesktop(IntPtr desktop);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window,out uint pid);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr window);
        [DllImport("user32.dll")] static extern bool EnumDesktopWindows(IntPtr desktop,EnumProc callback,IntPtr parameter);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent,EnumProc callback,IntPtr parameter);
        [DllImport("user32.dll")] static extern IntPtr GetParent(IntPtr window);
        [DllImport("user32.dll")] static extern int GetDlgCtrlID(IntPtr control);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr window);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern int GetClassNameW(IntPtr window,StringBuilder name,int capacity);
        [DllImport("user32.dll")] static extern int GetWindowLongW(IntPtr window,int index);
        /// <summary>
        /// GetWindowLongPtrW is exported only by 64-bit user32, so Style calls it only when
        /// IntPtr.Size is 8.
        /// </summary>
        [DllImport("user32.dll")] static extern IntPtr GetWindowLongPtrW(IntPtr window,int index);
        /// <summary>
        /// Three overloads are declared: IntPtr for WM_GETTEXTLENGTH, StringBuilder as the receive
        /// buffer for WM_GETTEXT, and string for WM_SETTEXT.
        /// </summary>
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessageW(IntPtr window,int message,IntPtr wParam,IntPtr lParam);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessageW(IntPtr window,int message,IntPtr wParam,StringBuilder lParam);
        [DllImport("user32.dll",CharSet=CharSet.Unicode)] static extern IntPtr SendMessageW(IntPtr window,int message,IntPtr wParam,string lParam);
        [DllImport("user32.dll")] static extern bool PostMessageW(IntPtr window,int message,IntPtr wParam,IntPtr lParam);
        /// <summary>
        /// The command line is passed as a StringBuilder because CreateProcessW may write into that
        /// buffer.
        /// </summary>
        [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool CreateProcessW(string application,StringBuilder commandLine,IntPtr processAttributes,IntPtr threadAttributes,bool inherit,uint flags,IntPtr environment,string directory,ref StartupInfo startup,out ProcessInformation information);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Masking keeps the low 32 bits: on 32-bit, GetWindowLongW returns an int, and a style
        /// with the top bit set, such as -2147483648, would otherwise sign-extend; masked, it
        /// becomes 0x80000000.
        /// </summary>
        public static long Style(IntPtr window) { return (IntPtr.Size==8?GetWindowLongPtrW(window,GWL_STYLE).ToInt64():GetWindowLongW(window,GWL_STYLE))&0xFFFFFFFFL; }
        /// <summary>
        /// Collects top-level windows in enumeration order; the result of EnumDesktopWindows is not
        /// checked, so a failed enumeration shows up only as a shorter list.
        /// </summary>
        public static List<IntPtr> DesktopWindows(IntPtr desktop) { var windows=new List<IntPtr>(); EnumDesktopWindows(desktop,(h,p)=>{windows.Add(h);return true;},IntPtr.Zero); return windows; }
        public static NativePage ReadPage(IntPtr window) {
            uint pid;GetWindowThreadProcessId(window,out pid);
            var page=new NativePage{Handle=window,Pid=(int)pid,Title=Text(window)};
            // EnumChildWindows visits all descendants, not only direct children, so each control
            // also records its real Parent.
            EnumChildWindows(window,(h,p)=>{
                bool incomplete;var name=new StringBuilder(256);GetClassNameW(h,name,name.Capacity);
                page.Controls.Add(new NativeControl{Handle=h,Parent=GetParent(h),ClassName=name.ToString(),Text=Read(h,out incomplete),Incomplete=incomplete,Id=GetDlgCtrlID(h),Visible=IsWindowVisible(h),Enabled=IsWindowEnabled(h),Style=Style(h)});
                return true;
            },IntPtr.Zero);
            return page;
        }
        /// <summary>
        /// Example: a length of 20000 sets incomplete, and the buffer of 16385 receives the first
        /// 16384 characters. A length of zero or less gives capacity 1, which reads an empty
        /// string.
        /// </summary>
        static string Read(IntPtr control,out bool incomplete) {
            int length=(int)SendMessageW(control,WM_GETTEXTLENGTH,IntPtr.Zero,IntPtr.Zero);
            incomplete=length>TextCap;
            var text=new StringBuilder(Math.Min(Math.Max(length,0),TextCap)+1);
            // wParam is the buffer size including the terminator, which is why one is added to the
            // length above.
            SendMessageW(control,WM_GETTEXT,(IntPtr)text.Capacity,text);
            return text.ToString();
        }
        /// <summary>
        /// Discards the Incomplete flag, so a title longer than TextCap comes back cut to 16384
        /// characters with no mark.
        /// </summary>
        public static string Text(IntPtr control) { bool incomplete; return Read(control,out incomplete); }
        /// <summary>
        /// WM_SETTEXT is sent and answered synchronously; a nonzero reply means the control
        /// accepted the text.
        /// </summary>
        public static bool SetText(IntPtr control,string text) { return SendMessageW(control,WM_SETTEXT,IntPtr.Zero,text)!=IntPtr.Zero; }
        /// <summary>
        /// A missing, hidden or disabled button gives false and nothing is posted; true only means
        /// BM_CLICK was queued, not that the button acted.
        /// </summary>
        public static bool Click(NativePage page,int id) { var button=page.Get(id); return button!=null&&button.Visible&&button.Enabled&&PostMessageW(button.Handle,BM_CLICK,IntPtr.Zero,IntPtr.Zero); }
        /// <summary>
        /// True only means WM_CLOSE was queued; the window may still refuse it or show a prompt of
        /// its own.
        /// </summary>
        public static bool RequestClose(IntPtr window) { return PostMessageW(window,WM_CLOSE,IntPtr.Zero,IntPtr.Zero); }
        /// <summary>
        /// The command line is the path in quotes, so spaces in the path cannot split it, and no
        /// further arguments are passed; no handles are inherited.
        /// </summary>
        public static Process StartPrivate(string path,string desktop,string directory) {
            var startup=new StartupInfo{cb=Marshal.SizeOf(typeof(StartupInfo)),lpDesktop=desktop};
            ProcessInformation information;
            if(!CreateProcessW(path,new StringBuilder("\""+path+"\""),IntPtr.Zero,IntPtr.Zero,false,0,IntPtr.Zero,directory,ref startup,out information)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The Process is looked up by pid while the raw handles are still open; if that lookup
            // throws, the finally still closes both handles.
            try { return Process.GetProcessById(information.dwProcessId); }
            finally { CloseHandle(information.hThread);CloseHandle(information.hProcess); }
        }
    }
}
