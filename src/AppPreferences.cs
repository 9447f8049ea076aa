/*
 * Keeps the app's settings in one Android shared-preferences file named by APP_PREFS. Typed
 * getters read a value and return a built-in default when its key has never been written. Setters
 * stage one value on a shared editor and commit it straight away. The constructor must run with a
 * Context before any getter or setter, because it opens both the preferences handle and the
 * editor. Each setting is a getter and setter pair that uses the same key and the same value type.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace SymeVio {

    /// <summary>
    /// Each instance holds its own preferences handle and editor, so two instances open the same
    /// file but do not share staged edits.
    /// </summary>
    internal class AppPreferences {
        /// <summary>
        /// These strings are the stored entry names. Renaming one leaves values already saved under
        /// the old name unreachable, and the matching getter then returns its default.
        /// </summary>
        private static String KEY_DEVICEID = "DeviceId";
        private static String KEY_DEVICETYPE = "DeviceType";
        private static String KEY_MACHINE = "Machine";
        private static String KEY_MACHINETYPE = "MachineType";
        private static String KEY_TEXTBLOBSIZE = "TextBlobSize";
        private static String KEY_ALLOWEDFINGERS = "AllowedFingers";
        private static String KEY_FINGERS = "Fingers";
        private static String KEY_MINNUMFINGERS = "MinNumFingers";
        private static String KEY_MAXNUMFINGERS = "MaxNumFingers";
        private static String KEY_RETENTION = "Retention";
        private static String KEY_FPCAPTUREBEEP = "FPCaptureBeep";
        private static String KEY_FPCAPTUREVIBRATE = "FPCaptureVibrate";
        private static String KEY_FPCAPTURENFIQSCORE = "FPCaptureNFIQScore";
        private static String KEY_FPCAPTURENFIQTHRESHOLD = "FPCaptureNFIQThreshold";
        private static String KEY_FPCAPTUREAUTONEXT = "FPCaptureAutoNext";
        private static String KEY_RESPONSEBEEP = "ResponseBeep";
        private static String KEY_RESPONSEVIBRATE = "ResponseVibrate";
        private static String KEY_SCANNERSDK = "ScannerSDK";
        private static String KEY_BTDEVICEADDRESS = "BTDeviceAddress";
        private static String KEY_VALIDATIONCODE = "ValidationCode";
        private static String KEY_SHOWNAME = "ShowName";
        private static String KEY_SHOWCOLORS = "ShowColors";
        private static String KEY_RESPONSETODEVICE = "ResponseToDevice";
        private static String KEY_DEVICEINFOSUBMITTED = "DeviceInfoSubmitted";

        /// <summary>
        /// This is the name of the preferences file itself. Changing it points at a different,
        /// initially empty file, so every getter would return its default.
        /// </summary>
        private static String APP_PREFS = "SymeVio.AppPreferences";

        /// <summary>
        /// Assigned only in the constructor and read by every getter.
        /// </summary>
        private ISharedPreferences m_oSharedPreferences = null;
        /// <summary>
        /// Created once and reused by every setter. Each setter commits right after its single put,
        /// so nothing staged carries over between calls.
        /// </summary>
        private ISharedPreferencesEditor m_oEditor = null;

        public AppPreferences(Context context) {
            // Private mode limits access to the file to this app.
            m_oSharedPreferences = context.GetSharedPreferences(APP_PREFS, FileCreationMode.Private);
            m_oEditor = m_oSharedPreferences.Edit();
        }

        /// <summary>
        /// Returns an empty string when nothing was stored, so an unset ID and an explicitly stored
        /// empty ID read the same.
        /// </summary>
        public String getDeviceId() { return (m_oSharedPreferences.GetString(KEY_DEVICEID, "")); }
        public void putDeviceId(String value) {
            m_oEditor.PutString(KEY_DEVICEID, value);
            // Commit writes synchronously before returning, so a getter called afterwards on any
            // instance sees the new value.
            m_oEditor.Commit();
        }

        public String getDeviceType() { return (m_oSharedPreferences.GetString(KEY_DEVICETYPE, "")); }
        public void putDeviceType(String value) {
            m_oEditor.PutString(KEY_DEVICETYPE, value);
            m_oEditor.Commit();
        }

        public String getMachine() { return (m_oSharedPreferences.GetString(KEY_MACHINE, "")); }
        public void putMachine(String value) {
            m_oEditor.PutString(KEY_MACHINE, value);
            m_oEditor.Commit();
        }

        public String getMachineType() { return (m_oSharedPreferences.GetString(KEY_MACHINETYPE, "")); }
        public void putMachineType(String value) {
            m_oEditor.PutString(KEY_MACHINETYPE, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// Stored with PutFloat and read with GetFloat, with a default of 14 when unset. Writing
        /// this key through a different typed setter would make this read fail with a type
        /// mismatch.
        /// </summary>
        public float getTextBlobSize() { return (m_oSharedPreferences.GetFloat(KEY_TEXTBLOBSIZE, 14)); }
        public void putTextBlobSize(float value) {
            m_oEditor.PutFloat(KEY_TEXTBLOBSIZE, value);
            m_oEditor.Commit();
        }

        public String getAllowedFingers() { return (m_oSharedPreferences.GetString(KEY_ALLOWEDFINGERS, "")); }
        public void putAllowedFingers(String value) {
            m_oEditor.PutString(KEY_ALLOWEDFINGERS, value);
            m_oEditor.Commit();
        }

        public String getFingers() { return (m_oSharedPreferences.GetString(KEY_FINGERS, "")); }
        public void putFingers(String value) {
            m_oEditor.PutString(KEY_FINGERS, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// Unset, both the minimum and the maximum finger counts read as 2, so the range collapses
        /// to exactly two. Neither setter compares the two values.
        /// </summary>
        public int getMinNumFingers() { return (m_oSharedPreferences.GetInt(KEY_MINNUMFINGERS, 2)); }
        public void putMinNumFingers(int value) {
            m_oEditor.PutInt(KEY_MINNUMFINGERS, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// Shares the default of 2 with the minimum. Nothing here prevents a stored maximum below
        /// the stored minimum.
        /// </summary>
        public int getMaxNumFingers() { return (m_oSharedPreferences.GetInt(KEY_MAXNUMFINGERS, 2)); }
        public void putMaxNumFingers(int value) {
            m_oEditor.PutInt(KEY_MAXNUMFINGERS, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// The default is free text, "6 Transactions", not a number. Callers that need a count must
        /// parse whatever string was stored, since the setter accepts any text.
        /// </summary>
        public String getRetention() { return (m_oSharedPreferences.GetString(KEY_RETENTION, "6 Transactions")); }
        public void putRetention(String value) {
            m_oEditor.PutString(KEY_RETENTION, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// Unlike most of the boolean settings, the beep on capture defaults to off, while vibrate
        /// defaults to on.
        /// </summary>
        public bool getFPCaptureBeep() { return (m_oSharedPreferences.GetBoolean(KEY_FPCAPTUREBEEP, false)); }
        public void putFPCaptureBeep(bool value) {
            m_oEditor.PutBoolean(KEY_FPCAPTUREBEEP, value);
            m_oEditor.Commit();
        }

        public bool getFPCaptureVibrate() { return (m_oSharedPreferences.GetBoolean(KEY_FPCAPTUREVIBRATE, true)); }
        public void putFPCaptureVibrate(bool value) {
            m_oEditor.PutBoolean(KEY_FPCAPTUREVIBRATE, value);
            m_oEditor.Commit();
        }

        public bool getFPCaptureAutoNext() { return (m_oSharedPreferences.GetBoolean(KEY_FPCAPTUREAUTONEXT, true)); }
        public void putFPCaptureAutoNext(bool value) {
            m_oEditor.PutBoolean(KEY_FPCAPTUREAUTONEXT, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// Off by default. This is a separate flag from the threshold below, which keeps its own
        /// value even while this is false.
        /// </summary>
        public bool getFPCaptureNFIQScore() { return (m_oSharedPreferences.GetBoolean(KEY_FPCAPTURENFIQSCORE, false)); }
        public void putFPCaptureNFIQScore(bool value) {
            m_oEditor.PutBoolean(KEY_FPCAPTURENFIQSCORE, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// Defaults to 5 when unset. The setter stores any int without a range check.
        /// </summary>
        public int getFPCaptureNFIQThreshold() { return (m_oSharedPreferences.GetInt(KEY_FPCAPTURENFIQTHRESHOLD, 5)); }
        public void putFPCaptureNFIQThreshold(int value) {
            m_oEditor.PutInt(KEY_FPCAPTURENFIQTHRESHOLD, value);
            m_oEditor.Commit();
        }

        public bool getResponseBeep() { return (m_oSharedPreferences.GetBoolean(KEY_RESPONSEBEEP, true)); }
        public void putResponseBeep(bool value) {
            m_oEditor.PutBoolean(KEY_RESPONSEBEEP, value);
            m_oEditor.Commit();
        }

        public bool getResponseVibrate() { return (m_oSharedPreferences.GetBoolean(KEY_RESPONSEVIBRATE, true)); }
        public void putResponseVibrate(bool value) {
            m_oEditor.PutBoolean(KEY_RESPONSEVIBRATE, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// Falls back to "UNKNOWN" rather than the empty string used by the other text settings, so
        /// callers can test for that literal to detect an unset value.
        /// </summary>
        public String getScannerSDK() { return (m_oSharedPreferences.GetString(KEY_SCANNERSDK, "UNKNOWN")); }
        public void putScannerSDK(String value) {
            m_oEditor.PutString(KEY_SCANNERSDK, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// Empty when no address has been saved.
        /// </summary>
        public String getBTDeviceAddress() { return (m_oSharedPreferences.GetString(KEY_BTDEVICEADDRESS, "")); }
        public void putBTDeviceAddress(String value) {
            m_oEditor.PutString(KEY_BTDEVICEADDRESS, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// Defaults to 1, not 0, when never written.
        /// </summary>
        public int getValidationCode() { return (m_oSharedPreferences.GetInt(KEY_VALIDATIONCODE, 1)); }
        public void putValidationCode(int value) {
            m_oEditor.PutInt(KEY_VALIDATIONCODE, value);
            m_oEditor.Commit();
        }

        public bool getShowName() { return (m_oSharedPreferences.GetBoolean(KEY_SHOWNAME, true)); }
        public void putShowName(bool value) {
            m_oEditor.PutBoolean(KEY_SHOWNAME, value);
            m_oEditor.Commit();
        }

        public bool getShowColors() { return (m_oSharedPreferences.GetBoolean(KEY_SHOWCOLORS, false)); }
        public void putShowColors(bool value) {
            m_oEditor.PutBoolean(KEY_SHOWCOLORS, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// On by default, like the response beep and vibrate settings.
        /// </summary>
        public bool getResponseToDevice() { return (m_oSharedPreferences.GetBoolean(KEY_RESPONSETODEVICE, true)); }
        public void putResponseToDevice(bool value) {
            m_oEditor.PutBoolean(KEY_RESPONSETODEVICE, value);
            m_oEditor.Commit();
        }

        /// <summary>
        /// Reads false until a caller explicitly stores true. This stored flag lets the state
        /// survive app restarts.
        /// </summary>
        public bool getDeviceInfoSubmitted() { return (m_oSharedPreferences.GetBoolean(KEY_DEVICEINFOSUBMITTED, false)); }
        public void putDeviceInfoSubmitted(bool value) {
            m_oEditor.PutBoolean(KEY_DEVICEINFOSUBMITTED, value);
            m_oEditor.Commit();
        }
    }
}
