/*
 * Static helpers shared by the app's activities: network and battery queries, vibration and
 * sounds, toasts and alert dialogs, the soft keyboard, file and asset reading, finger number and
 * label mapping, and thread-aware view updates. Each view setter comes in two forms: one takes a
 * resource id, looks the view up and passes it to the one that takes the view. That form writes
 * directly when the view has no Handler and otherwise posts the change through
 * Activity.RunOnUiThread. The file helpers return 0 on success, or 1 with a message in the ref
 * error string, so callers test an int instead of catching. The four finger maps use one numbering
 * in both directions and fall back to "Unknown", "XX" or 0.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Media;
using Android.Widget;
using Android.Views;
using Android.Graphics;
using Android.Net;
using Android.Telephony;
using Android.Views.InputMethods;
using Com.Integratedbiometrics.Ibscanultimate;

using Java.IO;

namespace SymeVio
{
    class Common
    {
		/// <summary>
		/// Static, so every caller in the process reads and writes this one reference; it stays
		/// null until some code assigns it.
		/// </summary>
		public static IBScan m_ibScan = null;

        public static void doGC()
        {
            // Collects generations 0 and 1 only, not a full collection; unbindDrawables calls this
            // once for every view it visits.
            System.GC.Collect(1);
        }

        public static void logMsg(string sMsg)
		{
            // All output goes to Android's debug level under the single tag held in Constants.LOG.
            Android.Util.Log.Debug(Constants.LOG, sMsg);
		}

        public static bool IsNetworkConnected(Context oContext)
        {
            // ActiveNetworkInfo is null when there is no default network, and the null check turns
            // that into false instead of an exception.
            ConnectivityManager cm = (ConnectivityManager)oContext.GetSystemService(Context.ConnectivityService);
            NetworkInfo oNetworkInfo = cm.ActiveNetworkInfo;
            return (oNetworkInfo != null && oNetworkInfo.IsConnected);
        }

        public static bool IsWifiConnected(Context oContext)
        {
            ConnectivityManager cm = (ConnectivityManager)oContext.GetSystemService(Context.ConnectivityService);
            // Asks only for the Wi-Fi network, so a device that is online through mobile data
            // still gets false here.
            NetworkInfo oNetworkInfo = cm.GetNetworkInfo(ConnectivityType.Wifi);
            return (oNetworkInfo != null && oNetworkInfo.IsConnected);
        }

        public static bool IsCharging()
        {
            try
            {
                using (IntentFilter ifilter = new IntentFilter(Intent.ActionBatteryChanged))
                {
                    // Registering a null receiver for the sticky battery-changed broadcast returns
                    // the last such intent at once without subscribing to later ones.
                    using (Intent battery = Android.App.Application.Context.RegisterReceiver(null, ifilter))
                    {
                        // -1 is the fallback when the extra is absent; it equals neither Charging
                        // nor Full.
                        BatteryStatus status = (BatteryStatus)battery.GetIntExtra(BatteryManager.ExtraStatus, -1);

                        bool isCharging = status == BatteryStatus.Charging || status == BatteryStatus.Full;

                        // A missing plug extra yields -1, which matches none of Usb, Ac or
                        // Wireless, so the method then returns false.
                        BatteryPlugged chargePlug = (BatteryPlugged)battery.GetIntExtra(BatteryManager.ExtraPlugged, -1);
                        bool usbCharge = chargePlug == BatteryPlugged.Usb;
                        bool acCharge = chargePlug == BatteryPlugged.Ac;
                        bool wireless = false;

#pragma warning disable 618
                        wireless = (chargePlug == BatteryPlugged.Wireless);
                        // The result depends only on the plug type: USB, AC or wireless gives
                        // true, and any other value gives false.
                        if (!(usbCharge || acCharge || wireless))
                            return false;

                        if (usbCharge)
                            return true;

                        if (acCharge)
                            return true;

                        if (wireless)
                            return true;

                        return false;
                    }
                }
            }
            catch
            {
                // Rethrows unchanged, so a failure such as a null battery intent at GetIntExtra
                // reaches the caller.
                throw;
            }
        }

        public static void doVibrate(Context oContext, long lMilliseconds)
        {
            try
            {
                Vibrator v = (Vibrator)oContext.GetSystemService(Context.VibratorService);
                // Any failure, including a null service result, is swallowed by the empty catch,
                // so callers never learn whether the device vibrated.
                v.Vibrate(lMilliseconds);
            }
            catch (Exception)
            { }
        }

        public static void doNotificationSound(Context oContext)
        {
            try
            {
                // Plays whatever sound the device has set as its default notification sound;
                // errors are discarded silently.
                Android.Net.Uri notification = RingtoneManager.GetDefaultUri(RingtoneType.Notification);
                Ringtone r = RingtoneManager.GetRingtone(oContext, notification);
                r.Play();
            }
            catch (Exception)
            { }
        }

        public static void doBeepSound(Context oContext)
        {
            try
            {
                // One second at 8000 Hz gives 8000 samples; audioData holds two bytes per 16-bit
                // sample, so 16000 bytes.
                const int DURATION_SECONDS = 1;
                const int SAMPLE_HZ = 8000;
                const int NUM_SAMPLES = DURATION_SECONDS * SAMPLE_HZ;
                double[] soundData = new double[NUM_SAMPLES];
                const int TONE_HZ = 880;
                byte[] audioData = new byte[2 * NUM_SAMPLES];

                for (int i = 0; i < NUM_SAMPLES; ++i)
                {
                    // SAMPLE_HZ / TONE_HZ is integer division, 8000 / 880 = 9, so the sine repeats
                    // every 9 samples; at i = 9 the argument is exactly 2π and the sample returns
                    // to 0.
                    soundData[i] = System.Math.Sin(2 * System.Math.PI * i / (SAMPLE_HZ / TONE_HZ));
                }

                int j = 0;
                foreach (double single_sample in soundData)
                {
                    // Scales the -1..1 sample to the signed 16-bit range: 1.0 gives 32767 and -1.0
                    // gives -32767.
                    short sound_datum = (short)(single_sample * Int16.MaxValue);
                    // Low byte first, then high byte: 32767 (0x7FFF) is stored as 0xFF followed by
                    // 0x7F.
                    audioData[j++] = (byte)(sound_datum & 0x00ff);
                    // For a negative value the mask keeps the two's-complement high byte: -1
                    // (0xFFFF) is stored as 0xFF, 0xFF.
                    audioData[j++] = (byte)((sound_datum & 0xff00) >> 8);
                }

                // In Static mode the whole clip must be written before Play. The buffer size
                // equals the data length, 16000 bytes, so the single Write below fills it exactly.
                AudioTrack audioTrack = new AudioTrack(Android.Media.Stream.Music, SAMPLE_HZ,
                    ChannelOut.Mono, Android.Media.Encoding.Pcm16bit, 2 * NUM_SAMPLES, AudioTrackMode.Static);
                audioTrack.Write(audioData, 0, 2 * NUM_SAMPLES);
                audioTrack.Play();
            }
            catch (Exception)
            { }
        }


        public static void makeToast(Activity oActivity, string _text, ToastLength _duration)
        {
            // Null, empty or whitespace-only text shows nothing at all.
            if (!string.IsNullOrEmpty(_text) && !string.IsNullOrWhiteSpace(_text))
            {
                // Posting through RunOnUiThread lets background threads call this; the toast is
                // built from the application context.
                oActivity.RunOnUiThread(() =>
                {
                    Toast.MakeText(oActivity.ApplicationContext, _text, _duration).Show();
                });
            }
        }

        // -- alert -- 
        public static void makeAlert(Android.App.Activity a,
                                     string title, string msg, params object[] args)
        {
            // msg is used as a string.Format pattern with args, so any braces in it are read as
            // placeholders.
            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(a);
            alert.SetMessage(string.Format(msg, args));
            alert.SetTitle(title);
            // The OK handler is empty, so pressing it only closes the dialog; SetCancelable(true)
            // also lets the back key close it.
            alert.SetPositiveButton("OK", (senderAlert, args0) =>
            {});
            alert.SetCancelable(true);
            alert.Create().Show();
        }
        /// <summary>
        /// Same dialog built from any Context; a caller that passes an Activity gets the overload
        /// above, since Activity is the more specific parameter type.
        /// </summary>
        public static void makeAlert(Android.Content.Context a,
                                     string title, string msg, params object[] args)
        {
            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(a);
            alert.SetMessage(string.Format(msg, args));
            alert.SetTitle(title);
            alert.SetPositiveButton("OK", (senderAlert, args0) =>
            {});
            alert.SetCancelable(true);
            alert.Create().Show();
        }

        public static void showKeyboard(Activity oActivity, View pView)
        {
            // Focus comes first so the input method has a view to attach to before it is forced
            // open.
            pView.RequestFocus();
            InputMethodManager imm = (InputMethodManager)oActivity.GetSystemService(Context.InputMethodService);
            imm.ShowSoftInput(pView, ShowFlags.Forced);
            imm.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.ImplicitOnly);
        }

        public static void hideKeyboard(Activity oActivity, View pView)
        {
            InputMethodManager imm = (InputMethodManager)oActivity.GetSystemService(Context.InputMethodService);
            // Uses the view's window token, so any view in the same window can be passed; it need
            // not be the one with focus.
            imm.HideSoftInputFromWindow(pView.WindowToken, HideSoftInputFlags.None);
        }

        public static int writeFile(string fileName, byte[] data, ref string sError)
        {
            try
            {
                // Creates the file, or overwrites an existing file at fileName.
                FileOutputStream f = new FileOutputStream(fileName);
                f.Write(data);
                f.Close();
                f.Dispose();
            }
            catch (Exception e)
            {
                // Any exception from opening or writing ends here: the message goes into sError
                // and 1 is returned.
                sError = "Error (writeFile): " + e.Message;
                return 1;
            }
            return 0;
        }

        public static int readFile(string sFileName, ref byte[] data, ref string sError)
        {
            try
            {
                Java.IO.File inputFile = new Java.IO.File(sFileName);
                RandomAccessFile f = new RandomAccessFile(inputFile, "r");
                try
                {
                    long longLength = f.Length();
                    // A length of 3,000,000,000 casts to a negative int that differs from the
                    // long, so files of 2^31 bytes or more raise an IOException, which the outer
                    // catch turns into a return of 1.
                    int length = (int)longLength;
                    if (length != longLength)
                        throw new Java.IO.IOException("File size >= 2 GB");

                    data = new byte[length];
                    // ReadFully blocks until the array is full and throws at end of file, so a
                    // file that shrinks while being read becomes an error.
                    f.ReadFully(data);
                }
                finally
                {
                    // finally closes the file even when the size check or the read throws.
                    f.Close();
                }
                inputFile.Dispose();
                inputFile = null;
            }
            catch (Exception e)
            {
                sError = "Error (readFile): " + e.Message;
                return 1;
            }
            return 0;
        }

        public static int readAsset(Activity oActivity, string sAssetName, ref byte[] data, ref string sError)
        {
            try
            {
                // Reads in 16 KB chunks until Read returns 0, so the asset's length never has to
                // be known in advance.
                byte[] buffer = new byte[16 * 1024];
                using (System.IO.Stream inputStream = oActivity.Assets.Open(sAssetName))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        int nRead;
                        while ((nRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            memoryStream.Write(buffer, 0, nRead);
                        }

                        // data is assigned only after the whole stream has been copied; on any
                        // failure the caller's array is left as it was.
                        data = memoryStream.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                sError = "Error (readAsset): " + e.Message;
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Numbering: 1–5 are the right thumb to little finger, 6–10 the left thumb to little
        /// finger, 11 the left slap and 14 the right slap; 12, 13 and every other value give
        /// "Unknown".
        /// </summary>
        public static string getFingerLabel(int iFinger)
        {
            string lbl = "Unknown";
            switch (iFinger)
            {
                case 1:
                    lbl = "Right Thumb";
                    break;
                case 2:
                    lbl = "Right Index";
                    break;
                case 3:
                    lbl = "Right Middle";
                    break;
                case 4:
                    lbl = "Right Ring";
                    break;
                case 5:
                    lbl = "Right Little";
                    break;
                case 6:
                    lbl = "Left Thumb";
                    break;
                case 7:
                    lbl = "Left Index";
                    break;
                case 8:
                    lbl = "Left Middle";
                    break;
                case 9:
                    lbl = "Left Ring";
                    break;
                case 10:
                    lbl = "Left Little";
                    break;
                case 11:
                    lbl = "Left Slap";
                    break;
                case 14:
                    lbl = "Right Slap";
                    break;
            }
            return lbl;
        }

        /// <summary>
        /// Two-letter form of the same numbering: side letter, then finger letter, with S for slap;
        /// any unmapped number gives "XX".
        /// </summary>
        public static string getFingerLabelTwoCharacter(int iFinger)
        {
            string lbl = "XX";
            switch (iFinger)
            {
                case 1:
                    lbl = "RT";
                    break;
                case 2:
                    lbl = "RI";
                    break;
                case 3:
                    lbl = "RM";
                    break;
                case 4:
                    lbl = "RR";
                    break;
                case 5:
                    lbl = "RL";
                    break;
                case 6:
                    lbl = "LT";
                    break;
                case 7:
                    lbl = "LI";
                    break;
                case 8:
                    lbl = "LM";
                    break;
                case 9:
                    lbl = "LR";
                    break;
                case 10:
                    lbl = "LL";
                    break;
                case 11:
                    lbl = "LS";
                    break;
                case 14:
                    lbl = "RS";
                    break;
            }
            return lbl;
        }

        /// <summary>
        /// Inverse of getFingerLabelTwoCharacter. Matching is exact and case-sensitive, so "rt", an
        /// unknown code or a null string matches no case and gives 0.
        /// </summary>
        public static int getFingerNumberByLabelTwoCharacter(string sFinger)
        {
            int iFing = 0;
            switch (sFinger)
            {
                case "RT":
                    iFing = 1;
                    break;
                case "RI":
                    iFing = 2;
                    break;
                case "RM":
                    iFing = 3;
                    break;
                case "RR":
                    iFing = 4;
                    break;
                case "RL":
                    iFing = 5;
                    break;
                case "LT":
                    iFing = 6;
                    break;
                case "LI":
                    iFing = 7;
                    break;
                case "LM":
                    iFing = 8;
                    break;
                case "LR":
                    iFing = 9;
                    break;
                case "LL":
                    iFing = 10;
                    break;
                case "LS":
                    iFing = 11;
                    break;
                case "RS":
                    iFing = 14;
                    break;
            }
            return iFing;
        }

        /// <summary>
        /// Inverse of getFingerLabel with the same exact matching; "Unknown" gives 0, so an
        /// unmapped number round-trips to 0.
        /// </summary>
        public static int getFingerNumberByLabel(string sFinger)
        {
            int iFing = 0;
            switch (sFinger)
            {
                case "Right Thumb":
                    iFing = 1;
                    break;
                case "Right Index":
                    iFing = 2;
                    break;
                case "Right Middle":
                    iFing = 3;
                    break;
                case "Right Ring":
                    iFing = 4;
                    break;
                case "Right Little":
                    iFing = 5;
                    break;
                case "Left Thumb":
                    iFing = 6;
                    break;
                case "Left Index":
                    iFing = 7;
                    break;
                case "Left Middle":
                    iFing = 8;
                    break;
                case "Left Ring":
                    iFing = 9;
                    break;
                case "Left Little":
                    iFing = 10;
                    break;
                case "Left Slap":
                    iFing = 11;
                    break;
                case "Right Slap":
                    iFing = 14;
                    break;
            }
            return iFing;
        }

        public static void setText(Activity oActivity, int iId, string sText)
         {
             // FindViewById returns null for an id that is not in the current layout, and the
             // overload below then does nothing.
             View v = oActivity.FindViewById(iId);
             setText(oActivity, v, sText);
         }
 
         public static void setText(Activity oActivity, View v, string sText)
         {
             if (v == null)
                 return;

             // A view with no Handler is not attached to a window and is set directly. An attached
             // view is updated through RunOnUiThread, which runs at once on the UI thread and
             // queues the change from any other thread.
             if(v.Handler == null)
             {
                 // Matching uses exact runtime types, so only these four classes are handled; a
                 // subclass of one of them, or any other view, is left unchanged.
                 if (v.GetType() == typeof(TextView))
                     ((TextView)v).SetText(sText, TextView.BufferType.Normal);
                 else if (v.GetType() == typeof(EditText))
                     ((EditText)v).SetText(sText, TextView.BufferType.Normal);
                 else if (v.GetType() == typeof(TextSwitcher))
                     ((TextSwitcher)v).SetText(sText);
                 else if (v.GetType() == typeof(Button))
                     ((Button)v).SetText(sText, TextView.BufferType.Normal);
             }
             else
             {
                 // The lambda captures v and sText, so a queued update still shows the text that
                 // was passed in.
                 if(v.GetType() == typeof(TextView))
                     oActivity.RunOnUiThread(() => ((TextView)v).SetText(sText, TextView.BufferType.Normal));
                 else if (v.GetType() == typeof(EditText))
                     oActivity.RunOnUiThread(() => ((EditText)v).SetText(sText, TextView.BufferType.Normal));
                 else if (v.GetType() == typeof(TextSwitcher))
                     oActivity.RunOnUiThread(() => ((TextSwitcher)v).SetText(sText));
                 else if (v.GetType() == typeof(Button))
                     oActivity.RunOnUiThread(() => ((Button)v).SetText(sText, TextView.BufferType.Normal));
             }
         }
 
         /// <summary>
         /// Same split between attached and detached views as setText; a null view is ignored.
         /// </summary>
         public static void setEnabled(Activity oActivity, View v, bool bEnabled)
         {
             if (v == null)
                 return;
      
             if(v.Handler == null)
                 v.Enabled = bEnabled;
             else
                 oActivity.RunOnUiThread(() => v.Enabled = bEnabled);
         }
 
         public static void setEnabled(Activity oActivity, int iId, bool bEnabled)
         {
             View v = oActivity.FindViewById(iId);
             setEnabled(oActivity, v, bEnabled);
         }
 
         public static void setVisible(Activity oActivity, View v, bool bVisible)
         {
             if (v == null)
                 return;
 
             // A hidden view uses Gone, not Invisible, so it also gives up its space in the
             // layout.
             if(v.Handler == null)
                 v.Visibility = bVisible ? ViewStates.Visible : ViewStates.Gone;
             else
                 oActivity.RunOnUiThread(() => v.Visibility = bVisible ? ViewStates.Visible : ViewStates.Gone);
         }
 
         public static void setVisible(Activity oActivity, int iId, bool bVisible)
         {
             View v = oActivity.FindViewById(iId);
             setVisible(oActivity, v, bVisible);
         }
 
         public static void setProgress(Activity oActivity, View v, int iProgress)
         {
             if (v == null)
                 return;
 
             // v must be a ProgressBar; otherwise the cast throws, and when the update is queued
             // it throws inside the posted action.
             if(v.Handler == null)
                 ((ProgressBar)v).Progress = iProgress;
             else
                 oActivity.RunOnUiThread(() => ((ProgressBar)v).Progress = iProgress);
         }
 
         public static void setProgress(Activity oActivity, int iId, int iProgress)
         {
             View v = oActivity.FindViewById(iId);
             setProgress(oActivity, v, iProgress);
         }
         public static void setBitmap(Activity oActivity, ImageView iv, Bitmap oBitmap)
         {
             if (iv == null)
                 return;
 
             if(iv.Handler == null)
                 iv.SetImageBitmap(oBitmap);
             else
                 oActivity.RunOnUiThread(() => iv.SetImageBitmap(oBitmap));
         }
 
         public static void setBitmap(Activity oActivity, int iId, Bitmap oBitmap)
         {
            // The id must name an ImageView or be absent. An absent id gives null, which setBitmap
            // ignores, while any other view type fails the cast.
            ImageView iv = (ImageView)oActivity.FindViewById(iId);
            setBitmap(oActivity, iv, oBitmap);
        }

        /// <summary>
        /// Walks a view tree depth-first: it detaches background callbacks, clears ImageView
        /// bitmaps and empties each ViewGroup after its children. v must not be null.
        /// </summary>
        public static void unbindDrawables(View v)
        {
            if (v.Background != null)
            {
                // Clearing the callback stops the background drawable from keeping a reference
                // back to this view.
                v.Background.SetCallback(null);
            }
            if (v is ImageView)
            {
                ((ImageView)v).SetImageBitmap(null);
            }
            else if (v is ViewGroup)
            {
                // Children are visited before RemoveAllViews below; removing them first would
                // leave nothing to walk.
                for (int i = 0; i < ((ViewGroup)v).ChildCount; i++)
                {
                    unbindDrawables(((ViewGroup)v).GetChildAt(i));
                }
                // An AdapterView's children come from its adapter, and it does not support
                // RemoveAllViews, so it is skipped here.
                if (!(v is AdapterView))
                {
                    ((ViewGroup)v).RemoveAllViews();
                }
            }
            // This runs at the end of every recursive call, so a tree of 10 views triggers 10
            // collections.
            doGC();
        }


        /// <summary>
        /// Tries up to four sources in order and keeps the first non-empty value: DeviceId, then
        /// GetDeviceId for slot 0 and for slot 1, and then Build.Serial. An exception from any
        /// telephony call, such as a missing permission, is swallowed and the next source is tried.
        /// </summary>
        public static string getTelephonyDeviceId(Context oContext)
		{
			string sPhoneScannerNum = string.Empty;
			try
			{
				sPhoneScannerNum = ((TelephonyManager)oContext.GetSystemService(Context.TelephonyService)).DeviceId;
			}
			catch(Exception) 
			{ }

			if (string.IsNullOrEmpty(sPhoneScannerNum))
			{
				try
				{
					sPhoneScannerNum = ((TelephonyManager)oContext.GetSystemService(Context.TelephonyService)).GetDeviceId(0);
				}
				catch(Exception) 
				{ }
			}
			if (string.IsNullOrEmpty(sPhoneScannerNum))
			{
				try
				{
					sPhoneScannerNum = ((TelephonyManager)oContext.GetSystemService(Context.TelephonyService)).GetDeviceId(1);
				}
				catch(Exception) 
				{ }
			}
            if (string.IsNullOrEmpty(sPhoneScannerNum))
            {// If the DeviceId is empty then use the Serial Number because some devices do not have a DeviceId so this will be more unique than no Id at all
                sPhoneScannerNum = Android.OS.Build.Serial;
            }
			return sPhoneScannerNum;
		}

        public static string getTelephonySimSerialNumber(Context oContext)
        {
            try
            {
                // An exception returns string.Empty; a null value from the property is passed back
                // as null.
                return ((TelephonyManager)oContext.GetSystemService(Context.TelephonyService)).SimSerialNumber;
            }
            catch(Exception)
            { 
                return string.Empty;
            }
        }

     }
}
