/*
 * A dialog-styled picker that returns a chosen Bluetooth device address in the
 * EXTRA_DEVICE_ADDRESS extra. OnCreate lists bonded devices at once. The search button starts
 * discovery, and the nested Receiver adds each unbonded device it finds to the second list and
 * restores the title when discovery ends. Rows hold "name\naddress"; tapping one cancels discovery
 * and returns the trailing address with Result.Ok.
 */
using System;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Content.PM;

namespace SymeVio
{
    [Activity(Label = "@string/select_device", Theme = "@android:style/Theme.Dialog", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.KeyboardHidden))]
    public class DeviceListActivity : Activity
    {
        private const string TAG = "DeviceListActivity";
        private const bool Debug = true;

        public const string EXTRA_DEVICE_ADDRESS = "device_address";

        // Member fields
        private BluetoothAdapter btAdapter;

        /// <summary>
        /// Static so the nested Receiver can add rows; each OnCreate replaces both adapters with
        /// new ones.
        /// </summary>
        private static ArrayAdapter<String> pairedDevicesArrayAdapter;

        private static ArrayAdapter<String> newDevicesArrayAdapter;

        private Receiver receiver;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            RequestWindowFeature(WindowFeatures.IndeterminateProgress);
            SetContentView(Resource.Layout.device_list);

            // Canceled is set first, so leaving without picking a device returns Canceled.
            SetResult(Result.Canceled);

            var btnSearchDevice = FindViewById<Button>(Resource.Id.btnSearchDevice);
            btnSearchDevice.Click += (sender, e) =>
                                         {
                                             // The button hides itself after one press, so
                                             // discovery is started from it only once per screen.
                                             DoDiscovery();
                                             (sender as View).Visibility = ViewStates.Gone;
                                         };

            pairedDevicesArrayAdapter = new ArrayAdapter<String>(this, Resource.Layout.device_name);
            newDevicesArrayAdapter = new ArrayAdapter<String>(this, Resource.Layout.device_name);

            var pairedListView = FindViewById<ListView>(Resource.Id.listViewPairedDevice);
            pairedListView.Adapter = pairedDevicesArrayAdapter;
            pairedListView.ItemClick += DeviceListClick;

            var newListView = FindViewById<ListView>(Resource.Id.listViewNewDevice);
            newListView.Adapter = newDevicesArrayAdapter;
            newListView.ItemClick += DeviceListClick;

            receiver = new Receiver(this);

            var filter = new IntentFilter(BluetoothDevice.ActionFound);
            // One receiver is registered for both actions; the single UnregisterReceiver call in
            // OnDestroy removes both filters.
            RegisterReceiver(receiver, filter);

            filter = new IntentFilter(BluetoothAdapter.ActionDiscoveryFinished);
            RegisterReceiver(receiver, filter);

            btAdapter = BluetoothAdapter.DefaultAdapter;

            var pairedDevices = btAdapter.BondedDevices;

            if (pairedDevices.Count > 0)
            {
                FindViewById<View>(Resource.Id.titlePairedDevices).Visibility = ViewStates.Visible;
                foreach (var device in pairedDevices)
                {
                    pairedDevicesArrayAdapter.Add(device.Name + "\n" + device.Address);
                }
            }
            else
            {
                // The placeholder row has no newline, so DeviceListClick ignores taps on it.
                string noDevices = Resources.GetText(Resource.String.none_paired);
                pairedDevicesArrayAdapter.Add(noDevices);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (btAdapter != null)
            {
                // Discovery runs in the Bluetooth adapter, not in the activity, so it is cancelled
                // here when the screen goes away.
                btAdapter.CancelDiscovery();
            }

            this.UnregisterReceiver(receiver);
        }

        /// <summary>
        /// Discovers the device again
        /// </summary>
        private void DoDiscovery()
        {
            Log.Debug(TAG, "doDiscovery()");

            SetProgressBarIndeterminateVisibility(true);
            SetTitle(Resource.String.scanning);

            FindViewById<View>(Resource.Id.titleNewDevices).Visibility = ViewStates.Visible;

            // A scan already running is cancelled first, so StartDiscovery begins a new scan.
            if (btAdapter.IsDiscovering)
            {
                btAdapter.CancelDiscovery();
            }

            btAdapter.StartDiscovery();
        }

        /// <summary>
        /// Handles list item clicked event
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private void DeviceListClick(object sender, Android.Widget.AdapterView.ItemClickEventArgs e)
        {
            // Cancelled first so the scan stops as soon as a choice is made, even if the tapped
            // row turns out to be a placeholder.
            btAdapter.CancelDiscovery();

            var info = ((TextView)e.View).Text;
            // The "none paired" and "none found" rows hold no device address.
            if (info.ToString().IndexOf('\n') < 0)
            {
                return;
            }
            // A Bluetooth address as text is six two-digit hex pairs joined by colons, 6 × 2 + 5 =
            // 17 characters, so the last 17 characters of "name\naddress" are the address.
            var address = info.ToString().Substring(info.ToString().Length - 17);

            Intent intent = new Intent();
            intent.PutExtra(EXTRA_DEVICE_ADDRESS, address);

            SetResult(Result.Ok, intent);

            Finish();
        }

        /// <summary>
        /// The BroadcastReceiver that listens for discovered devices and changes the title when discovery is finished
        /// </summary>
        public class Receiver : BroadcastReceiver
        {
            /// <summary>
            /// Kept so the receiver can reset the progress indicator and the title on this
            /// activity.
            /// </summary>
            private Activity _activity;

            public Receiver(Activity activity)
            {
                _activity = activity;
            }

            public override void OnReceive(Context context, Intent intent)
            {
                string action = intent.Action;

                if (action == BluetoothDevice.ActionFound)
                {
                    var device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                    // Bonded devices are already in the paired list, so only unbonded ones are
                    // added here.
                    if (device.BondState != Bond.Bonded)
                    {
                        newDevicesArrayAdapter.Add(device.Name + "\n" + device.Address);
                    }
                }
                else if (action == BluetoothAdapter.ActionDiscoveryFinished)
                {
                    _activity.SetProgressBarIndeterminateVisibility(false);
                    _activity.SetTitle(Resource.String.select_device);
                    // If discovery found nothing, a placeholder row with no newline is added, and
                    // taps on it are ignored.
                    if (newDevicesArrayAdapter.Count == 0)
                    {
                        string noDevices = _activity.Resources.GetText(Resource.String.none_found).ToString();
                        newDevicesArrayAdapter.Add(noDevices);
                    }
                }
            }
        }
    }

}
