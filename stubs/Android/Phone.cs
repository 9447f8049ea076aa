// Stand-in for the phone itself (no Android device or workload here): one UI thread, the activity stack,
// layout inflation from the app's Resources, the phone's data folder and settings file, and the screen as text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.Runtime
{
    public static class Phone
    {
        private static readonly XNamespace s_oAndroid = "http://schemas.android.com/apk/res/android";
        private static BlockingCollection<Action> s_oQueue;
        private static Thread s_oUiThread;
        private static Type s_oResource;
        private static readonly ConcurrentDictionary<string, XDocument> s_oValues = new ConcurrentDictionary<string, XDocument>();
        internal static string DataDir;
        internal static Dictionary<string, string> Settings;
        internal static List<string[]> Devices;
        internal static readonly List<Activity> Activities = new List<Activity>();
        internal static readonly List<Dialog> Dialogs = new List<Dialog>();
        internal static readonly List<string> Toasts = new List<string>();
        internal static readonly List<(BroadcastReceiver, IntentFilter)> Receivers = new List<(BroadcastReceiver, IntentFilter)>();
        internal static readonly Dictionary<string, SharedPreferences> Preferences = new Dictionary<string, SharedPreferences>();
        internal static readonly Handler UiHandler = new Handler();

        // Boots the app's MainLauncher activity with the given phone data folder (settings file phone.ini, preferences, files).
        public static void Boot(string sDataDir, Assembly oApp)
        {
            DataDir = Path.GetFullPath(sDataDir);
            Directory.CreateDirectory(DataDir);
            Settings = new Dictionary<string, string>();
            Devices = new List<string[]>();
            string sIni = Path.Combine(DataDir, "phone.ini");
            foreach (string sLine in File.Exists(sIni) ? File.ReadAllLines(sIni) : new string[0])
            {
                string[] oPair = sLine.Split('=', 2);
                if (oPair.Length < 2)
                    continue;
                if (oPair[0].Trim() == "device")
                    Devices.Add(oPair[1].Split(',').Select(s => s.Trim()).ToArray());
                else
                    Settings[oPair[0].Trim()] = oPair[1].Trim();
            }
            s_oResource = oApp.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null);
            Activities.Clear();
            Dialogs.Clear();
            Toasts.Clear();
            Receivers.Clear();
            Preferences.Clear();
            s_oQueue = new BlockingCollection<Action>();
            BlockingCollection<Action> oQueue = s_oQueue;
            s_oUiThread = new Thread(() =>
            {
                foreach (Action oAction in oQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        oAction();
                    }
                    catch (Exception e)
                    {
                        // An uncaught exception on the UI thread only becomes a toast here, and
                        // the loop goes on with the next action; on Android it ends the app's
                        // process.
                        Toasts.Add("FATAL EXCEPTION: " + e);
                    }
                }
            }) { IsBackground = true, Name = "main" };
            s_oUiThread.Start();
            Type oMain = oApp.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Invoke(() => StartActivity(new Intent(Application.Context, oMain), -1, null));
        }

        // Ends the app as the system does: each activity is destroyed, then the UI thread stops.
        public static void Shutdown()
        {
            Invoke(() =>
            {
                for (int i = Activities.Count - 1; i >= 0; i--)
                    Activities[i].OnDestroy();
                Activities.Clear();
            });
            s_oQueue.CompleteAdding();
        }

        // Runs one typed command (show, click ID, type ID TEXT, item LIST N, swipe LIST N [DX], home, back, ok, wait MS) and returns the screen.
        public static string Execute(string sCommand)
        {
            string[] oArgs = sCommand.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string sError = "";
            try
            {
                if (oArgs.Length > 0 && oArgs[0] == "wait")
                    Thread.Sleep(int.Parse(oArgs[1]));
                else if (oArgs.Length > 0 && oArgs[0] != "show")
                    Invoke(() => Command(oArgs));
            }
            catch (Exception e)
            {
                sError = "error: " + e.GetBaseException().Message + "\n";
            }
            while (s_oQueue.Count > 0)
                Invoke(() => { });
            string sScreen = null;
            Invoke(() => sScreen = Render());
            return sError + sScreen;
        }

        private static void Command(string[] oArgs)
        {
            Activity oTop = Activities.Last();
            switch (oArgs[0])
            {
                case "click":
                    FindView(oArgs[1]).PerformClick();
                    break;
                case "type":
                    ((TextView)FindView(oArgs[1])).Text = string.Join(" ", oArgs.Skip(2));
                    break;
                case "item":
                    ((ListView)FindView(oArgs[1])).PerformItemClick(int.Parse(oArgs[2]));
                    break;
                case "swipe":
                    ((ListView)FindView(oArgs[1])).PerformSwipe(int.Parse(oArgs[2]), oArgs.Length > 3 ? int.Parse(oArgs[3]) : 400);
                    break;
                case "home":
                    oTop.OnOptionsItemSelected(new MenuItem(Android.Resource.Id.Home));
                    break;
                case "back":
                    if (Dialogs.Count > 0)
                        Dialogs.Last().Dismiss();
                    else
                        oTop.Finish();
                    break;
                case "ok":
                    ((AlertDialog)Dialogs.Last()).PerformPositive();
                    break;
                default:
                    throw new ArgumentException("unknown command " + oArgs[0]);
            }
        }

        private static View FindView(string sName)
        {
            int iId = GetId("Id", sName);
            View oView = Dialogs.Select(d => d.FindViewById(iId)).LastOrDefault(v => v != null) ?? Activities.Last().FindViewById(iId);
            return oView ?? throw new ArgumentException("no view " + sName + " on the screen");
        }

        internal static void Post(Action oAction)
        {
            try
            {
                s_oQueue.Add(oAction);
            }
            catch (InvalidOperationException)
            {
                // The phone has shut down; a late message from a background thread has nowhere to go.
            }
        }

        internal static bool IsUiThread()
        {
            return Thread.CurrentThread == s_oUiThread;
        }

        internal static void Invoke(Action oAction)
        {
            if (IsUiThread())
            {
                oAction();
                return;
            }
            ExceptionDispatchInfo oError = null;
            using ManualResetEventSlim oDone = new ManualResetEventSlim();
            Post(() =>
            {
                try
                {
                    oAction();
                }
                catch (Exception e)
                {
                    oError = ExceptionDispatchInfo.Capture(e);
                }
                oDone.Set();
            });
            oDone.Wait();
            oError?.Throw();
        }

        internal static void StartActivity(Intent oIntent, int iRequestCode, Activity oCaller)
        {
            Activity oActivity = (Activity)Activator.CreateInstance(oIntent.m_oComponent, true);
            oActivity.Intent = oIntent;
            oActivity.m_iRequestCode = iRequestCode;
            oActivity.m_oCaller = oCaller;
            oActivity.ActionBar.Title = GetText(oIntent.m_oComponent.GetCustomAttribute<ActivityAttribute>()?.Label ?? "");
            Activities.Add(oActivity);
            oActivity.OnCreate(null);
            // The view tree counts as shown before OnResume, so View.Handler already has a value;
            // Android attaches the window only after onResume returns.
            if (oActivity.m_oContent != null)
                oActivity.m_oContent.m_bShown = true;
            oActivity.OnResume();
        }

        internal static void FinishActivity(Activity oActivity)
        {
            if (!Activities.Remove(oActivity))
                return;
            Dialogs.RemoveAll(d => d.m_oContext == oActivity);
            // The finishing activity is destroyed before its caller gets OnActivityResult and
            // OnResume, whereas Android delivers onActivityResult and resumes the caller first,
            // then destroys the finished activity.
            oActivity.OnDestroy();
            if (oActivity.m_oCaller != null && oActivity.m_iRequestCode >= 0)
                oActivity.m_oCaller.OnActivityResult(oActivity.m_iRequestCode, oActivity.m_eResult, oActivity.m_oResultData);
            Activities.LastOrDefault()?.OnResume();
        }

        internal static void Broadcast(Intent oIntent)
        {
            // Receivers run at once on the calling thread and match on a single action; Android
            // queues onReceive to the main thread and also matches categories and data.
            foreach ((BroadcastReceiver oReceiver, IntentFilter oFilter) in Receivers.ToList())
            {
                if (oFilter.m_sAction == oIntent.Action)
                    oReceiver.OnReceive(Application.Context, oIntent);
            }
        }

        internal static string Setting(string sKey)
        {
            return Settings.GetValueOrDefault(sKey);
        }

        internal static SharedPreferences GetPreferences(string sName)
        {
            if (!Preferences.ContainsKey(sName))
                Preferences[sName] = new SharedPreferences(Path.Combine(DataDir, "shared_prefs", sName + ".txt"));
            return Preferences[sName];
        }

        internal static void Log(string sLine)
        {
            File.AppendAllText(Path.Combine(DataDir, "logcat.txt"), sLine + "\n");
        }

        // Resources: the app's Resource class gives the names, the XML files copied beside the program the values.
        internal static int GetId(string sKind, string sName)
        {
            return (int)s_oResource.GetNestedType(sKind).GetField(sName).GetValue(null);
        }

        internal static string GetName(string sKind, int iId)
        {
            return s_oResource.GetNestedType(sKind)?.GetFields().FirstOrDefault(f => (int)f.GetValue(null) == iId)?.Name;
        }

        internal static string GetValue(string sFile, string sName)
        {
            if (!s_oValues.ContainsKey(sFile))
                s_oValues[sFile] = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "values", sFile + ".xml"));
            return s_oValues[sFile].Root.Elements().First(e => (string)e.Attribute("name") == sName).Value;
        }

        internal static string GetText(string sValue)
        {
            return sValue.StartsWith("@string/") ? GetValue("strings", sValue.Substring(8)) : sValue;
        }

        internal static View Inflate(Context oContext, int iLayout)
        {
            string sFile = Path.Combine(AppContext.BaseDirectory, "Resources", "layout", GetName("Layout", iLayout) + ".xml");
            return Create(oContext, XDocument.Load(sFile).Root);
        }

        private static View Create(Context oContext, XElement oElement)
        {
            string sType = oElement.Name.LocalName;
            // Only bare names of Android.Widget and Android.Views classes resolve here, whereas
            // Android's inflater also takes a fully qualified class name for a custom view.
            Type oType = typeof(View).Assembly.GetType("Android.Widget." + sType) ?? typeof(View).Assembly.GetType("Android.Views." + sType);
            View oView = (View)Activator.CreateInstance(oType, oContext);
            string sId = (string)oElement.Attribute(s_oAndroid + "id");
            if (sId != null)
                oView.Id = GetId("Id", sId.Substring(sId.IndexOf('/') + 1));
            if (oView is TextView oText && oElement.Attribute(s_oAndroid + "text") != null)
                oText.Text = GetText((string)oElement.Attribute(s_oAndroid + "text"));
            // Layout attributes such as android:layout_width and layout_height are not read, so
            // each inflated view keeps the default MatchParent by WrapContent parameters; Android
            // builds them from the XML.
            oView.m_sOnClick = (string)oElement.Attribute(s_oAndroid + "onClick");
            // Only gone is read here, so visibility invisible leaves the view shown, while Android
            // hides it and keeps its space.
            if ((string)oElement.Attribute(s_oAndroid + "visibility") == "gone")
                oView.Visibility = ViewStates.Gone;
            foreach (XElement oChild in oElement.Elements())
                ((ViewGroup)oView).AddView(Create(oContext, oChild));
            return oView;
        }

        private static string Render()
        {
            StringBuilder oScreen = new StringBuilder();
            Activity oTop = Activities.Last();
            oScreen.AppendLine("== " + oTop.GetType().Name + ": " + oTop.ActionBar.Title + (oTop.ActionBar.Subtitle != null ? " | " + oTop.ActionBar.Subtitle : ""));
            Render(oScreen, oTop.m_oContent, "  ");
            foreach (Dialog oDialog in Dialogs)
            {
                oScreen.AppendLine("-- dialog: " + oDialog.Describe());
                Render(oScreen, oDialog.m_oContent, "  ");
            }
            foreach (string sToast in Toasts)
                oScreen.AppendLine("-- toast: " + sToast);
            // Toasts last exactly until the next screen print, whereas on Android they time out
            // after their short or long duration.
            Toasts.Clear();
            return oScreen.ToString();
        }

        private static void Render(StringBuilder oScreen, View oView, string sIndent)
        {
            if (oView == null || oView.Visibility != ViewStates.Visible)
                return;
            string sName = GetName("Id", oView.Id);
            if (sName != null)
                oScreen.AppendLine(sIndent + "[" + sName + "] " + oView.GetType().Name + (oView is TextView oText ? ": " + oText.Text : "") + (oView is ImageView oImage ? ": " + oImage.m_oBitmap : ""));
            if (oView is ListView oList)
            {
                for (int i = 0; i < oList.ChildCount; i++)
                    oScreen.AppendLine(sIndent + "  " + i + ": " + RowText(oList.GetChildAt(i)).TrimEnd(' ', '|'));
            }
            else if (oView is ViewGroup oGroup)
            {
                for (int i = 0; i < oGroup.ChildCount; i++)
                    Render(oScreen, oGroup.GetChildAt(i), sIndent + "  ");
            }
        }

        private static string RowText(View oView)
        {
            if (oView is TextView oText)
                return oText.Text.Replace("\n", " ") + " | ";
            string sRow = "";
            for (int i = 0; oView is ViewGroup oGroup && i < oGroup.ChildCount; i++)
                sRow += RowText(oGroup.GetChildAt(i));
            return sRow;
        }
    }
}
