/*
 * Shows device and app identifiers and lets the user submit a serial number once. OnCreate fills
 * each field through Common.setText, with stored values from AppPreferences and telephony ids from
 * Common. Submitting opens a dialog and checks the input and the network, then runs submitData on
 * a worker thread and reports the result back on the UI thread. A successful submission sets the
 * stored submitted flag, which blocks every later attempt; m_sLastError carries the failing step's
 * message to the alert that shows it.
 */
using System;
using EvolutionSubmitData;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Runtime;
using Android.Widget;
using Android.Media;
using Android.Content.PM;
using Java.Interop;
using Android.Graphics;
using Android.Text.Method;

namespace SymeVio
{
    [Activity(Label = "DeviceInfoActivity", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize), Theme = "@style/AppTheme", ScreenOrientation = ScreenOrientation.FullUser)]
    public class DeviceInfoActivity : Activity
    {
        private AppPreferences m_oAppPreferences;
        private string m_sShellNum = string.Empty;
        private string m_sLastError = "";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            ActionBar.SetTitle(Resource.String.actionbar_title_DeviceInfoActivity);
            ActionBar.SetDisplayHomeAsUpEnabled(true);
            SetContentView(Resource.Layout.device_info_form);

            m_oAppPreferences = new AppPreferences(this);

            // Only a failure in wiring the click handlers returns nonzero; errors while filling
            // fields are swallowed one by one.
            if (fillInfoFields() != 0)
            {
                Common.makeAlert(this, Resources.GetString(Resource.String.actionbar_title_DeviceInfoActivity), m_sLastError);
                return;
            }
        }

        private int fillInfoFields()
        {
            // Each field has its own try, so one failing source still leaves the other fields
            // filled.
            try
            {
                Common.setText(this, Resource.Id.MachineName, m_oAppPreferences.getMachine());
            }
            catch (Exception)
            {}
            try
            {
                Common.setText(this, Resource.Id.PhoneIMEI, Common.getTelephonyDeviceId(this));
            }
            catch (Exception)
            { }
            try
            {
                Common.setText(this, Resource.Id.PhoneSerial, Common.getTelephonySimSerialNumber(this));
            }
            catch (Exception)
            { }
            try
            {
                Common.setText(this, Resource.Id.ScannerNum, m_oAppPreferences.getDeviceId());
            }
            catch (Exception)
            { }
            try
            {
                Common.setText(this, Resource.Id.ScannerSDK, m_oAppPreferences.getScannerSDK());
            }
            catch (Exception)
            { }
            try
            {

                // Shows the integer VersionCode from the package info, not the version name.
                Common.setText(this, Resource.Id.VersionNumber, "Android.SymeVio v" + PackageManager.GetPackageInfo(PackageName, 0).VersionCode);
            }
            catch (Exception)
            { }
            try
            {
                ((EditText)FindViewById(Resource.Id.PhoneIMEI)).Click += new System.EventHandler(txtOnClickBarcode);
                ((EditText)FindViewById(Resource.Id.PhoneSerial)).Click += new System.EventHandler(txtOnClickBarcode);
                ((EditText)FindViewById(Resource.Id.ScannerNum)).Click += new System.EventHandler(txtOnClickBarcode);
            }
            catch (Exception e)
            {
                m_sLastError = "Error (fillInfoFields): " + e.Message;
                return 1;
            }
            return 0;
        }

        // Handles action bar back arrow
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // The back arrow behaves like OK: it sets Result.Ok and finishes.
                this.btnOK_Click(null);
                return true; 
            }
            return base.OnOptionsItemSelected(item);
        }

        private void txtOnClickBarcode(object sender, System.EventArgs e)
        {}

        [Export("btnOK_Click")]
        public void btnOK_Click(View view)
        {
            Intent oResult = new Intent();
            // The caller receives Result.Ok with an empty result intent.
            SetResult(Result.Ok, oResult);
            this.Finish();
        }


        [Export("btnSubmitData_Click")]
        public void btnSubmitData_Click(View view)
        {
            // The flag lives in AppPreferences, so it survives restarts and a second submission is
            // refused straight away.
            if(m_oAppPreferences.getDeviceInfoSubmitted())
            {
                Common.makeAlert(this, "Submit Info Failed", "Device Info has already been submitted.");
                return;
            }

            Dialog dlgShellNum = new Dialog(this);
            dlgShellNum.SetContentView(Resource.Layout.submit_info_dialog);
            dlgShellNum.SetTitle("Serial Number");
            dlgShellNum.Window.SetSoftInputMode(SoftInput.StateVisible);

            EditText txShellNum = (EditText)dlgShellNum.FindViewById(Resource.Id.SerialNumber);
            Button btnSubmit = (Button)dlgShellNum.FindViewById(Resource.Id.btnSubmit);
            Button btnCancel = (Button)dlgShellNum.FindViewById(Resource.Id.btnCancel);
            btnSubmit.Click += delegate
            {
                // Whitespace is trimmed from both ends; input that is empty after trimming is
                // rejected with a toast, and the dialog stays open for another try.
                string sShellNum = txShellNum.Text.TrimStart().TrimEnd();
                if (sShellNum.Length == 0)
                {
                    Common.makeToast(this, "Serial Number is required to submit", ToastLength.Short);
                    return;
                }

                // The network check happens before the dialog closes, so with no connection the
                // user sees an alert and can try again.
                if (Common.IsNetworkConnected(this) == true)
                {
                    m_sShellNum = sShellNum;
                    dlgShellNum.Dismiss();
                    // The submission goes over the network, so it runs off the UI thread.
                    new System.Threading.Thread(() =>
                    {
                        // The device id is read on the worker thread at the moment of submission;
                        // submitData returns 0 or 1 and, on 1, sets m_sLastError.
                        int iStatus = submitData(sShellNum, m_oAppPreferences.getDeviceId());
                        // Alerts have to be shown from the UI thread, so the status is handed back
                        // through RunOnUiThread.
                        RunOnUiThread(() =>
                        {
                            if (iStatus != 0)
                                Common.makeAlert(this, "Submit Device Info Failed", m_sLastError);
                            else
                            {
                                // The flag is set only when submitData returned 0, so a failed
                                // attempt can be repeated.
                                m_oAppPreferences.putDeviceInfoSubmitted(true);
                                Common.makeAlert(this, "Device Info", sShellNum + " has been successfully submitted");
                            }
                        });
                    }).Start();
                }
                else
                {
                    Common.makeAlert(this, "Device Info", "There is no Network Connectivity");
                }                
            };

            btnCancel.Click += delegate
            {
                // Cancel closes the dialog without saving anything or changing the flag.
                dlgShellNum.Dismiss();
            };
            dlgShellNum.Show();
        }
        
        /// <summary>
        /// Any exception from building or calling the submitter becomes a return of 1, with its
        /// message in m_sLastError; 0 means the call returned normally.
        /// </summary>
        private int submitData(string sShellNum, string sScannerNum)
        {
            try
            {
                clsEvolutionSubmitData oSubmitData = new clsEvolutionSubmitData("https://submit.example:444/", 0);
                oSubmitData.submitData(sShellNum, sScannerNum);
            }
            catch(System.Exception e)
            {
                m_sLastError = "Error (submitData): " + e.Message;
                return 1;
            }
            return 0;
        }

    }
}
