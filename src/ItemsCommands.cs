/*
 * Defines command objects that let the UI trigger item operations on a shared DataModel, plus a
 * static wrapper over the native ScatterLib.dll library. Each command gets the DataModel through
 * its base constructor. Its Execute calls its own CanExecute first and does nothing if that
 * returns false; otherwise it hands off to one DataModel method or sets one flag on a selected
 * item. ScatterNetNative exposes public static methods that forward their arguments unchanged to
 * private P/Invoke entry points, and declares the delegate types the native side is given as
 * callbacks. SetCallbacks packs those delegates into one struct, passes it to the native library
 * and keeps it in a static field.
 */
using Drarovia.Scatter;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Drarovia.Scatter
{

    /// <summary>
    /// CanExecute returns true unconditionally, so Execute always reaches PasteClipboardData,
    /// whatever the selection or clipboard state.
    /// </summary>
    public class PasteItemsCommand : ItemsCommandBase
    {

        #region ICommand Members

        public PasteItemsCommand(DataModel dataModel) : base(dataModel)
        {

        }
        public override void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                DataModel.PasteClipboardData();
            }
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        #endregion

    }



    public class CopyItemsCommand : ItemsCommandBase
    {

        #region ICommand Members

        public CopyItemsCommand(DataModel dataModel)
            : base(dataModel)
        {

        }
        public override void Execute(object parameter)
        {
            // Re-checking CanExecute means a direct call to Execute, not only one from a bound
            // control, respects IsCopyEnabled.
            if (CanExecute(parameter))
            {
                DataModel.CopySelectedItemsToClipboard();
            }
        }

        public override bool CanExecute(object parameter)
        {
            return DataModel.IsCopyEnabled;
        }

        public event EventHandler CanExecuteChanged;

        #endregion

    }


    public class ArchiveItemsCommand : ItemsCommandBase
    {

        #region ICommand Members

        public ArchiveItemsCommand(DataModel dataModel)
            : base(dataModel)
        {

        }
        public override void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                DataModel.MoveSelectedItemsToArchive();
            }
        }

        public override bool CanExecute(object parameter)
        {
            return this.DataModel.IsMoveToArchiveEnabled;
        }

        public event EventHandler CanExecuteChanged;

        #endregion

    }




    /// <summary>
    /// Starts a redate on one item by setting its IsRedating flag; Execute changes no date itself.
    /// </summary>
    public class RedateItemsCommand : ItemsCommandBase
    {

        #region ICommand Members

        public RedateItemsCommand(DataModel dataModel)
            : base(dataModel)
        {

        }
        public override void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                // Only the first selected item is flagged, even when several are selected. First()
                // throws on an empty sequence, so SelectedItems must be non-empty whenever
                // IsRedateEnabled is true.
                var dataItem = DataModel.SelectedItems.First();
                dataItem.IsRedating = true;
            }
        }

        public override bool CanExecute(object parameter)
        {
            return this.DataModel.IsRedateEnabled;
        }

        public event EventHandler CanExecuteChanged;

        #endregion

    }


    /// <summary>
    /// Works like RedateItemsCommand, but sets IsRenaming instead of IsRedating.
    /// </summary>
    public class RenameItemsCommand : ItemsCommandBase
    {

        #region ICommand Members

        public RenameItemsCommand(DataModel dataModel)
            : base(dataModel)
        {

        }
        public override void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                // As with redating, only the first selected item is flagged, and First() needs a
                // non-empty selection whenever IsRenameEnabled is true.
                var dataItem = DataModel.SelectedItems.First();
                dataItem.IsRenaming = true;
            }
        }

        public override bool CanExecute(object parameter)
        {
            return this.DataModel.IsRenameEnabled;
        }

        public event EventHandler CanExecuteChanged;

        #endregion

    }


    /// <summary>
    /// Removes the selected items from the current label through DataModel, gated by
    /// IsRemoveEnabled.
    /// </summary>
    public class RemoveItemsCommand : ItemsCommandBase
    {

        #region ICommand Members

        public RemoveItemsCommand(DataModel dataModel)
            : base(dataModel)
        {

        }
        public override void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                DataModel.RemoveSelectedItemsFromCurrentLabel();
            }
        }

        public override bool CanExecute(object parameter)
        {
            return this.DataModel.IsRemoveEnabled;
        }

        public event EventHandler CanExecuteChanged;

        #endregion

    }



    /// <summary>
    /// Each public method forwards to a private extern function with the same arguments. Every
    /// string that crosses the boundary, in calls or callbacks, goes through the custom marshaler
    /// Drarovia.Scatter.Utf8Marshaler.
    /// </summary>
    internal static class ScatterNetNative
    {
        /// <summary>
        /// Byte-sized so it can be compared with the logLevel byte that LogMessageDelegate
        /// receives. Only two levels are named, and a cast from any received byte succeeds even if
        /// it matches neither.
        /// </summary>
        public enum LogLevel : byte
        {
            LEVEL_ERROR = 69,
            LEVEL_VERBOSE = 86
        }

        /// <summary>
        /// Sign-up and sign-in result strings mirror each other except for SIGNUP_SIGNEDIN_INSTEAD
        /// and SIGNUP_ERROR_EMAIL_EXISTS on one side, and SIGNIN_ERROR_AUTHENTICATION_DENIED and
        /// SIGNIN_ERROR_EMAIL_FREE on the other.
        /// </summary>
        public const string SIGNUP_SUCCESS = "signup_success";
        public const string SIGNUP_SIGNEDIN_INSTEAD = "signup_signedin";
        public const string SIGNUP_ERROR_EMAIL_EXISTS = "signup_error_email_exists";
        public const string SIGNUP_ERROR_CONNECT = "signup_error_connect";
        public const string SIGNUP_ERROR_SERVER = "signup_error_server";
        public const string SIGNUP_ERROR_PROTOCOL_MISMATCH = "signup_error_protocol_mismatch";

        public const string SIGNIN_SUCCESS = "signin_success";
        public const string SIGNIN_ERROR_AUTHENTICATION_DENIED = "signin_error_authentication_denied";
        public const string SIGNIN_ERROR_EMAIL_FREE = "signin_error_email_free";
        public const string SIGNIN_ERROR_CONNECT = "signin_error_connect";
        public const string SIGNIN_ERROR_SERVER = "signin_error_server";
        public const string SIGNIN_ERROR_PROTOCOL_MISMATCH = "signin_error_protocol_mismatch";


        /// <summary>
        /// Every import declares Cdecl, which must match how the native functions are exported; a
        /// mismatch unbalances the stack on return.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_init(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string deviceName,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string osName,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string scatterVersion,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string tempDirectoryPath);

        /// <summary>
        /// The int requestId goes in here, and SignupFinishedDelegate receives an int requestId
        /// too, so a finish callback can be matched to the request that started it.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_signup(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string email,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string password,
            int requestId);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_signin(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string email,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string password,
            int requestId);

        /// <summary>
        /// Takes keyData in place of a password and has no requestId. Both finish callbacks deliver
        /// a keyData string.
        /// </summary>
        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_signin_background(
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string email,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string keyData);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_signout();

        /// <summary>
        /// Callback types for the native side. UnmanagedFunctionPointer with Cdecl sets the calling
        /// convention of the function pointer made from each delegate, and each callback takes an
        /// IntPtr userData as its first argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LogMessageDelegate(
            IntPtr userData,
            byte logLevel,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string msg);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SyncMessageReceivedDelegate(IntPtr userData);

        /// <summary>
        /// The three flags are marshaled as one-byte values (I1) instead of the default four-byte
        /// Win32 BOOL, so they must be single bytes on the native side.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ConnectionEstablishedDelegate(
            IntPtr userData,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string connectionID,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string deviceName,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string osName,
            [MarshalAs(UnmanagedType.I1)] bool isMobile,
            [MarshalAs(UnmanagedType.I1)] bool isInternet,
            [MarshalAs(UnmanagedType.I1)] bool isWorkstation);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ConnectionClosedDelegate(
            IntPtr userData,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string connectionID);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SignupFinishedDelegate(
            IntPtr userData,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string signupResult,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string keyData,
            int requestId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SigninFinishedDelegate(
            IntPtr userData,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string signinResult,
            [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "Drarovia.Scatter.Utf8Marshaler")] string keyData,
            int requestId);

        /// <summary>
        /// C# structs default to sequential layout, so field order here is the layout handed to the
        /// native side: userData first, then seven function pointers in this order.
        /// </summary>
        struct scatter_NetServiceCallbacks
        {
            /// <summary>
            /// Private and not assigned anywhere in this class, so it is always passed as
            /// IntPtr.Zero.
            /// </summary>
            IntPtr userData;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public LogMessageDelegate logMessage;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public SyncMessageReceivedDelegate syncMessageReceived;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ConnectionEstablishedDelegate connectionEstablished;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public ConnectionClosedDelegate connectionClosed;

            /// <summary>
            /// SetCallbacks sets this slot to null, which marshals as a null function pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public Action isMobileNetworkActive;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public SignupFinishedDelegate signupFinished;

            [MarshalAs(UnmanagedType.FunctionPtr)]
            public SigninFinishedDelegate signinFinished;
        };


        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_setNetServiceCallbacks(scatter_NetServiceCallbacks callbacks);

        [DllImport("ScatterLib.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void scatter_userActionOccurred();

        /// <summary>
        /// Keeps the delegates reachable from a static field. Function pointers made from delegates
        /// stay valid only while those delegates are not garbage collected, and the native side may
        /// call them at any later time.
        /// </summary>
        static scatter_NetServiceCallbacks callbacksRef;

        public static void Initialize(string deviceName, string osName, string scatterVersion, string tempDirectoryPath)
        {
            scatter_init(deviceName, osName, scatterVersion, tempDirectoryPath);
        }

        public static void SignUp(string email, string password, int requestId)
        {
            scatter_signup(email, password, requestId);
        }

        public static void SignIn(string email, string password, int requestId)
        {
            scatter_signin(email, password, requestId);
        }

        public static void SignInBackground(string email, string keyData)
        {
            scatter_signin_background(email, keyData);
        }

        /// <summary>
        /// Takes six delegates, one for each function-pointer slot except isMobileNetworkActive.
        /// </summary>
        public static void SetCallbacks(
            LogMessageDelegate logMessageDelegate,
            SyncMessageReceivedDelegate syncMessageReceivedDelegate,
            ConnectionEstablishedDelegate connectionEstablishedDelegate,
            ConnectionClosedDelegate connectionClosedDelegate,
            SignupFinishedDelegate signupFinishedDelegate,
            SigninFinishedDelegate signinFinishedDelegate
            )
        {
            // The struct is passed by value, so the native side receives its own copy of the
            // function pointers.
            var callbacks = new scatter_NetServiceCallbacks
                {
                    logMessage = logMessageDelegate,
                    syncMessageReceived = syncMessageReceivedDelegate,
                    connectionEstablished = connectionEstablishedDelegate,
                    connectionClosed = connectionClosedDelegate,
                    isMobileNetworkActive = null,
                    signupFinished = signupFinishedDelegate,
                    signinFinished = signinFinishedDelegate
                };

            scatter_setNetServiceCallbacks(callbacks);
            // Assigned after the native call; until then, the local variable keeps the delegates
            // alive.
            callbacksRef = callbacks;

        }

        /// <summary>
        /// Takes no arguments and returns nothing, so callers get no result to check.
        /// </summary>
        public static void OnUserActionOccurred()
        {
            scatter_userActionOccurred();
        }

        public static void Signout()
        {
            scatter_signout();
        }
    }
}
