// Stand-in for the Android host's application side (Android.App, Android.Content, Android.OS): only what the app
// calls, working on this machine through Android.Runtime.Phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Telephony;
using Android.Views;
using Android.Views.InputMethods;

namespace Android
{
    public static class Resource
    {
        public static class Id
        {
            public const int Home = 16908332;
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public class Application
    {
        public static Context Context { get; } = new Context();
    }

    public class ActionBar : Java.Lang.Object
    {
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public void SetTitle(int iResId) { Title = Application.Context.Resources.GetString(iResId); }
        /// <summary>
        /// Does nothing here; on Android it shows or hides the action bar's up arrow.
        /// </summary>
        public void SetDisplayHomeAsUpEnabled(bool bShow) { }
    }

    public class Activity : Context
    {
        internal View m_oContent;
        internal int m_iRequestCode = -1;
        internal Activity m_oCaller;
        internal Result m_eResult = Result.Canceled;
        internal Intent m_oResultData;

        public Intent Intent { get; set; }
        public ActionBar ActionBar { get; } = new ActionBar();

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnResume() { }
        protected internal virtual void OnDestroy() { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) { return false; }

        public void SetContentView(int iLayoutResId) { m_oContent = Phone.Inflate(this, iLayoutResId); }
        public View FindViewById(int iId) { return m_oContent?.FindViewById(iId); }
        public T FindViewById<T>(int iId) where T : View { return (T)FindViewById(iId); }
        /// <summary>
        /// Always returns true without changing the window, unlike Android, which applies the
        /// feature.
        /// </summary>
        public bool RequestWindowFeature(WindowFeatures eFeature) { return true; }
        /// <summary>
        /// Empty here; Android shows or hides the title bar's progress indicator.
        /// </summary>
        public void SetProgressBarIndeterminateVisibility(bool bVisible) { }
        public void SetTitle(int iResId) { ActionBar.SetTitle(iResId); }
        public void RunOnUiThread(Action oAction) { Phone.Post(oAction); }

        public void SetResult(Result eResult, Intent oData = null)
        {
            m_eResult = eResult;
            m_oResultData = oData;
        }

        public void Finish() { Phone.Post(() => Phone.FinishActivity(this)); }
        public void StartActivity(Type oType) { StartActivity(new Intent(this, oType)); }
        public void StartActivity(Intent oIntent) { Phone.Post(() => Phone.StartActivity(oIntent, -1, this)); }
        public void StartActivityForResult(Type oType, int iRequestCode) { Phone.Post(() => Phone.StartActivity(new Intent(this, oType), iRequestCode, this)); }
    }

    public class DialogClickEventArgs : EventArgs { }

    public class Dialog : Java.Lang.Object
    {
        internal Context m_oContext;
        internal View m_oContent;
        internal string m_sTitle;

        public Dialog(Context oContext) { m_oContext = oContext; }
        public Window Window { get; } = new Window();
        public void SetContentView(int iLayoutResId) { m_oContent = Phone.Inflate(m_oContext, iLayoutResId); }
        public void SetTitle(string sTitle) { m_sTitle = sTitle; }
        public View FindViewById(int iId) { return m_oContent?.FindViewById(iId); }
        public void Dismiss() { Phone.Dialogs.Remove(this); }
        internal virtual string Describe() { return m_sTitle; }

        public void Show()
        {
            if (m_oContent != null)
                m_oContent.m_bShown = true;
            Phone.Dialogs.Add(this);
        }
    }

    public class AlertDialog : Dialog
    {
        private string m_sMessage;
        private string m_sPositive;
        private EventHandler<DialogClickEventArgs> m_oPositive;

        private AlertDialog(Context oContext) : base(oContext) { }
        internal override string Describe() { return m_sTitle + ": " + m_sMessage + " [" + m_sPositive + "]"; }

        internal void PerformPositive()
        {
            Dismiss();
            m_oPositive?.Invoke(this, new DialogClickEventArgs());
        }

        public class Builder
        {
            private readonly AlertDialog m_oDialog;
            public Builder(Context oContext) { m_oDialog = new AlertDialog(oContext); }
            public Builder SetMessage(string sMessage) { m_oDialog.m_sMessage = sMessage; return this; }
            public Builder SetTitle(string sTitle) { m_oDialog.m_sTitle = sTitle; return this; }
            /// <summary>
            /// The flag is ignored here; on Android a dialog that is not cancelable cannot be
            /// dismissed with the back key.
            /// </summary>
            public Builder SetCancelable(bool bCancelable) { return this; }
            public AlertDialog Create() { return m_oDialog; }

            public Builder SetPositiveButton(string sText, EventHandler<DialogClickEventArgs> oHandler)
            {
                m_oDialog.m_sPositive = sText;
                m_oDialog.m_oPositive = oHandler;
                return this;
            }
        }
    }
}

namespace Android.Content
{
    public enum FileCreationMode
    {
        Private = 0
    }

    public class Context : Java.Lang.Object
    {
        public const string ConnectivityService = "connectivity";
        public const string VibratorService = "vibrator";
        public const string InputMethodService = "input_method";
        public const string TelephonyService = "phone";
        public const string LayoutInflaterService = "layout_inflater";

        public Resources Resources { get; } = new Resources();
        public Context ApplicationContext { get { return Android.App.Application.Context; } }
        public PackageManager PackageManager { get; } = new PackageManager();
        public string PackageName { get { return PackageManager.Manifest().Attribute("package").Value; } }
        public AssetManager Assets { get; } = new AssetManager();

        public Java.IO.File FilesDir
        {
            get { return new Java.IO.File(Directory.CreateDirectory(Path.Combine(Phone.DataDir, "files")).FullName); }
        }

        public Java.Lang.Object GetSystemService(string sName)
        {
            switch (sName)
            {
                case ConnectivityService: return new ConnectivityManager();
                case VibratorService: return new Vibrator();
                case InputMethodService: return new InputMethodManager();
                case TelephonyService: return new TelephonyManager();
                case LayoutInflaterService: return new LayoutInflater(this);
            }
            return null;
        }

        public ISharedPreferences GetSharedPreferences(string sName, FileCreationMode eMode)
        {
            return Phone.GetPreferences(sName);
        }

        // A null receiver asks for the sticky broadcast; only the battery one exists here.
        public Intent RegisterReceiver(BroadcastReceiver oReceiver, IntentFilter oFilter)
        {
            if (oReceiver == null)
            {
                return new Intent(Intent.ActionBatteryChanged)
                    .PutExtra(BatteryManager.ExtraStatus, int.Parse(Phone.Setting("battery_status") ?? "1"))
                    .PutExtra(BatteryManager.ExtraPlugged, int.Parse(Phone.Setting("battery_plugged") ?? "0"));
            }
            Phone.Receivers.Add((oReceiver, oFilter));
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver oReceiver)
        {
            Phone.Receivers.RemoveAll(r => r.Item1 == oReceiver);
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionBatteryChanged = "android.intent.action.BATTERY_CHANGED";
        internal Type m_oComponent;
        private readonly Dictionary<string, object> m_oExtras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(string sAction) { Action = sAction; }
        public Intent(Context oContext, Type oType) { m_oComponent = oType; }
        public string Action { get; set; }

        public Intent PutExtra(string sName, string sValue) { return Put(sName, sValue); }
        public Intent PutExtra(string sName, int iValue) { return Put(sName, iValue); }
        public Intent PutExtra(string sName, byte[] oValue) { return Put(sName, oValue); }
        public Intent PutExtra(string sName, IParcelable oValue) { return Put(sName, oValue); }
        public string GetStringExtra(string sName) { return m_oExtras.GetValueOrDefault(sName) as string; }
        /// <summary>
        /// A stored value that is not an int throws here, where Android returns the default.
        /// </summary>
        public int GetIntExtra(string sName, int iDefault) { return m_oExtras.TryGetValue(sName, out object oValue) ? (int)oValue : iDefault; }
        public byte[] GetByteArrayExtra(string sName) { return m_oExtras.GetValueOrDefault(sName) as byte[]; }
        public Java.Lang.Object GetParcelableExtra(string sName) { return m_oExtras.GetValueOrDefault(sName) as Java.Lang.Object; }

        private Intent Put(string sName, object oValue)
        {
            m_oExtras[sName] = oValue;
            return this;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly string m_sAction;
        public IntentFilter(string sAction) { m_sAction = sAction; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface ISharedPreferences
    {
        string GetString(string sKey, string sDefault);
        float GetFloat(string sKey, float fDefault);
        int GetInt(string sKey, int iDefault);
        bool GetBoolean(string sKey, bool bDefault);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string sKey, string sValue);
        ISharedPreferencesEditor PutFloat(string sKey, float fValue);
        ISharedPreferencesEditor PutInt(string sKey, int iValue);
        ISharedPreferencesEditor PutBoolean(string sKey, bool bValue);
        bool Commit();
    }

    // The preferences file holds one "key=value" line each; Commit writes the editor's changes to it.
    internal class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        private readonly string m_sFile;
        private readonly Dictionary<string, string> m_oValues;
        private readonly Dictionary<string, string> m_oChanges = new Dictionary<string, string>();

        public SharedPreferences(string sFile)
        {
            m_sFile = sFile;
            m_oValues = File.Exists(sFile) ? File.ReadAllLines(sFile).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]) : new Dictionary<string, string>();
        }

        public string GetString(string sKey, string sDefault) { return m_oValues.GetValueOrDefault(sKey, sDefault); }
        public float GetFloat(string sKey, float fDefault) { return m_oValues.ContainsKey(sKey) ? float.Parse(m_oValues[sKey], System.Globalization.CultureInfo.InvariantCulture) : fDefault; }
        public int GetInt(string sKey, int iDefault) { return m_oValues.ContainsKey(sKey) ? int.Parse(m_oValues[sKey]) : iDefault; }
        public bool GetBoolean(string sKey, bool bDefault) { return m_oValues.ContainsKey(sKey) ? bool.Parse(m_oValues[sKey]) : bDefault; }
        public ISharedPreferencesEditor Edit() { return this; }
        public ISharedPreferencesEditor PutString(string sKey, string sValue) { return Put(sKey, sValue); }
        public ISharedPreferencesEditor PutFloat(string sKey, float fValue) { return Put(sKey, fValue.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        public ISharedPreferencesEditor PutInt(string sKey, int iValue) { return Put(sKey, iValue.ToString()); }
        public ISharedPreferencesEditor PutBoolean(string sKey, bool bValue) { return Put(sKey, bValue.ToString()); }

        private ISharedPreferencesEditor Put(string sKey, string sValue)
        {
            lock (m_oChanges)
                m_oChanges[sKey] = sValue;
            return this;
        }

        public bool Commit()
        {
            lock (m_oChanges)
            {
                foreach (KeyValuePair<string, string> oChange in m_oChanges)
                    m_oValues[oChange.Key] = oChange.Value;
                m_oChanges.Clear();
                Directory.CreateDirectory(Path.GetDirectoryName(m_sFile));
                File.WriteAllLines(m_sFile, m_oValues.Select(p => p.Key + "=" + p.Value));
            }
            // Always true; a failed write throws here, where Android's Commit returns false.
            return true;
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public string GetString(int iId) { return Phone.GetValue("strings", Phone.GetName("String", iId)); }
        public string GetText(int iId) { return GetString(iId); }
        public Android.Graphics.Color GetColor(int iId) { return Android.Graphics.Color.ParseColor(Phone.GetValue("colors", Phone.GetName("Color", iId))); }
    }

    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string sName) { return File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", sName)); }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        KeyboardHidden = 32,
        ScreenSize = 1024
    }

    public enum ScreenOrientation
    {
        FullUser = 13
    }

    public class PackageInfo : Java.Lang.Object
    {
        public int VersionCode { get; set; }
    }

    // The package's facts come from the app's AndroidManifest.xml copied beside the program.
    public class PackageManager : Java.Lang.Object
    {
        internal static XElement Manifest() { return XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root; }

        public PackageInfo GetPackageInfo(string sPackageName, int iFlags)
        {
            return new PackageInfo { VersionCode = int.Parse(Manifest().Attribute(XNamespace.Get("http://schemas.android.com/apk/res/android") + "versionCode").Value) };
        }
    }
}

namespace Android.OS
{
    public interface IParcelable { }

    public interface IBinder { }

    public class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> m_oValues = new Dictionary<string, object>();
        public void PutString(string sKey, string sValue) { m_oValues[sKey] = sValue; }
        public void PutInt(string sKey, int iValue) { m_oValues[sKey] = iValue; }
        public string GetString(string sKey) { return m_oValues.GetValueOrDefault(sKey) as string; }
        public int GetInt(string sKey) { return m_oValues.TryGetValue(sKey, out object oValue) ? (int)oValue : 0; }
    }

    public class Message : Java.Lang.Object
    {
        public int What { get; set; }
        public int Arg1 { get; set; }
        public int Arg2 { get; set; }
        public Java.Lang.Object Obj { get; set; }
        public Bundle Data { get; set; } = new Bundle();
        public Handler Target { get; set; }
        public void SendToTarget() { Target.SendMessage(this); }
    }

    // Messages are queued to the one UI thread and handled there in order, never on the sender's thread.
    public class Handler : Java.Lang.Object
    {
        private readonly Action<Message> m_oHandler;

        public Handler() { }
        public Handler(Action<Message> oHandler) { m_oHandler = oHandler; }
        public virtual void HandleMessage(Message msg) { m_oHandler?.Invoke(msg); }
        public Message ObtainMessage(int iWhat) { return new Message { What = iWhat, Target = this }; }
        public Message ObtainMessage(int iWhat, int iArg1, int iArg2) { return new Message { What = iWhat, Arg1 = iArg1, Arg2 = iArg2, Target = this }; }
        public Message ObtainMessage(int iWhat, int iArg1, int iArg2, Java.Lang.Object oObj) { return new Message { What = iWhat, Arg1 = iArg1, Arg2 = iArg2, Obj = oObj, Target = this }; }

        public bool SendMessage(Message oMessage)
        {
            Phone.Post(() => HandleMessage(oMessage));
            return true;
        }
    }

    // The UI thread is the main looper's; other threads have none.
    public class Looper : Java.Lang.Object
    {
        public static Looper MainLooper { get; } = new Looper();
        public static Looper MyLooper() { return Phone.IsUiThread() ? MainLooper : null; }
    }

    // Thrown, as on a phone, by a network call made on the UI thread.
    public class NetworkOnMainThreadException : Java.Lang.Exception { }

    public static class BatteryManager
    {
        public const string ExtraStatus = "status";
        public const string ExtraPlugged = "plugged";
    }

    public enum BatteryStatus
    {
        Charging = 2,
        Full = 5
    }

    public enum BatteryPlugged
    {
        Ac = 1,
        Usb = 2,
        Wireless = 4
    }

    public static class Build
    {
        public static string Serial { get { return Phone.Setting("serial"); } }
    }

    public class Vibrator : Java.Lang.Object
    {
        /// <summary>
        /// Only writes a line to the console, unlike Android, which vibrates the device.
        /// </summary>
        public void Vibrate(long lMilliseconds) { Console.WriteLine("(vibrate " + lMilliseconds + " ms)"); }
    }
}
