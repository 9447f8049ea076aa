/*
 * Keeps a list of transactions, saved as JSON in the app's files folder, shown in a list view and
 * exchanged with a Bluetooth device through BluetoothChatService. The service reports back through
 * a Handler whose messages reach HandleServiceMessage. A received payload is merged into the list
 * by key, and reaching the connected state triggers sendTransactions, which writes each unsent
 * entry on a worker thread and records each outcome on the UI thread. Every change to the list
 * goes through saveTransactions, which rewrites the file and refreshes the adapter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Widget;
using Newtonsoft.Json;

namespace SymeVio
{
    [Activity(Label = "@string/app_name", MainLauncher = true, Theme = "@style/AppTheme")]
    public class MainActivity : Activity
    {
        private const int REQUEST_CONNECT_DEVICE = 1;
        private AppPreferences m_oAppPreferences;
        private BluetoothChatService m_oChatService;
        private TransactionAdapter m_oTransactionAdapter;
        private List<Transaction> m_oTransactions = new List<Transaction>();
        private string m_sTransactionsFile;
        private string m_sConnectedDeviceName = string.Empty;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.main);

            m_oAppPreferences = new AppPreferences(this);
            m_sTransactionsFile = Path.Combine(FilesDir.AbsolutePath, "transactions.json");
            if (File.Exists(m_sTransactionsFile))
            {
                m_oTransactions = JsonConvert.DeserializeObject<List<Transaction>>(File.ReadAllText(m_sTransactionsFile));
            }

            m_oTransactionAdapter = new TransactionAdapter(this, m_oTransactions);
            // Display options are read from preferences only here, so a changed setting shows only
            // after the activity is created again.
            m_oTransactionAdapter.setHideNameColumn(!m_oAppPreferences.getShowName());
            m_oTransactionAdapter.setShowColors(m_oAppPreferences.getShowColors());
            m_oTransactionAdapter.setResponseToDevice(m_oAppPreferences.getResponseToDevice());
            ListView oListView = FindViewById<ListView>(Resource.Id.listViewTransactions);
            oListView.Adapter = m_oTransactionAdapter;
            oListView.ItemClick += TransactionClick;
            oListView.SetOnTouchListener(new SwipeDismissListViewTouchListener(oListView, TransactionsDismissed));

            FindViewById<Button>(Resource.Id.btnConnect).Click += delegate
            {
                StartActivityForResult(typeof(DeviceListActivity), REQUEST_CONNECT_DEVICE);
            };
            FindViewById<Button>(Resource.Id.btnDeviceInfo).Click += delegate
            {
                StartActivity(typeof(DeviceInfoActivity));
            };

            // The service is created but not started here; OnResume starts it.
            m_oChatService = new BluetoothChatService(this, new Handler(HandleServiceMessage), m_oAppPreferences.getValidationCode());
        }

        protected override void OnResume()
        {
            base.OnResume();
            // OnResume also runs on return from the picker and info screens; checking for
            // STATE_NONE keeps a running service from being started or reconnected again.
            if (m_oChatService.GetState() == BluetoothChatService.STATE_NONE)
            {
                m_oChatService.Start();
                // An empty saved address means no device was ever picked, so no connection is
                // attempted.
                if (m_oAppPreferences.getBTDeviceAddress() != "")
                {
                    m_oChatService.Connect(BluetoothAdapter.DefaultAdapter.GetRemoteDevice(m_oAppPreferences.getBTDeviceAddress()));
                }
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            m_oChatService.Stop();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode == REQUEST_CONNECT_DEVICE && resultCode == Result.Ok)
            {
                string sAddress = data.GetStringExtra(DeviceListActivity.EXTRA_DEVICE_ADDRESS);
                // The address is saved before the attempt, so a later OnResume retries this device
                // even if this connect fails. A nonzero return from Connect is shown with the
                // service's LastError text.
                m_oAppPreferences.putBTDeviceAddress(sAddress);
                if (m_oChatService.Connect(BluetoothAdapter.DefaultAdapter.GetRemoteDevice(sAddress)) != 0)
                {
                    Common.makeAlert(this, "Connect", m_oChatService.LastError());
                }
            }
        }

        private void HandleServiceMessage(Message msg)
        {
            // msg.What 1 carries the new connection state in Arg1, 2 a received payload in Obj, 4
            // the peer's name, 6 a validation code to store, 7 text to toast and 8 a firmware
            // transfer percentage; other values are ignored.
            switch (msg.What)
            {
                case 1:
                    if (msg.Arg1 == BluetoothChatService.STATE_CONNECTED)
                    {
                        // Shows the name last stored by case 4, empty until one arrives. Entering
                        // the connected state is the only trigger for sending the backlog.
                        ActionBar.Subtitle = Resources.GetString(Resource.String.title_connected_to) + " " + m_sConnectedDeviceName;
                        sendTransactions();
                    }
                    else if (msg.Arg1 == BluetoothChatService.STATE_CONNECTING)
                    {
                        ActionBar.Subtitle = Resources.GetString(Resource.String.title_connecting);
                    }
                    else if (msg.Arg1 == BluetoothChatService.STATE_LISTEN)
                    {
                        ActionBar.Subtitle = Resources.GetString(Resource.String.title_listening);
                    }
                    else
                    {
                        ActionBar.Subtitle = Resources.GetString(Resource.String.title_not_connected);
                    }
                    break;
                case 2:
                    receiveTransaction((byte[])msg.Obj);
                    break;
                case 4:
                    m_sConnectedDeviceName = msg.Data.GetString("device_name");
                    break;
                case 6:
                    m_oAppPreferences.putValidationCode(msg.Data.GetInt("validation_code"));
                    break;
                case 7:
                    Common.makeToast(this, (string)msg.Obj, ToastLength.Long);
                    break;
                case 8:
                    ActionBar.Subtitle = msg.Data.GetInt("firmware_transfer_pct") + "%";
                    break;
            }
        }

        private void receiveTransaction(byte[] oData)
        {
            Transaction oTransaction;
            try
            {
                // The payload is read as one Transaction in UTF-8 JSON; malformed JSON is toasted
                // and dropped without touching the list.
                oTransaction = JsonConvert.DeserializeObject<Transaction>(Encoding.UTF8.GetString(oData));
            }
            catch (JsonException e)
            {
                Common.makeToast(this, "Error (receiveTransaction): " + e.Message, ToastLength.Long);
                return;
            }

            // A key already in the list replaces that entry in place, keeping its row position;
            // otherwise the transaction is appended. With keys A and B stored and B arriving
            // again, index 1 is overwritten and the list stays at two.
            int iIndex = m_oTransactions.FindIndex(t => t.getKey() == oTransaction.getKey());
            if (iIndex >= 0)
            {
                m_oTransactions[iIndex] = oTransaction;
            }
            else
            {
                m_oTransactions.Add(oTransaction);
            }
            saveTransactions();

            if (m_oAppPreferences.getResponseBeep())
            {
                Common.doBeepSound(this);
            }
            if (m_oAppPreferences.getResponseVibrate())
            {
                Common.doVibrate(this, 500);
            }
        }

        // Sends each unsent transaction off the UI thread, since WriteData waits for the Machine's ACK.
        private void sendTransactions()
        {
            // The unsent set is fixed on the UI thread before the worker starts, so entries
            // received during the run wait for the next connection. Failed entries keep getSent
            // false and are retried then.
            List<Transaction> oUnsent = m_oTransactions.FindAll(t => !t.getSent());
            new System.Threading.Thread(() =>
            {
                foreach (Transaction oTransaction in oUnsent)
                {
                    DateTime dSendStart = DateTime.Now;
                    // Writes run one at a time in list order. LastError is read straight after
                    // each write so its text belongs to this transaction.
                    int iStatus = m_oChatService.WriteData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(oTransaction)));
                    string sLastError = m_oChatService.LastError();
                    // Results are applied on the UI thread, where the list, adapter and file are
                    // otherwise changed. The file is saved once per transaction.
                    RunOnUiThread(() =>
                    {
                        oTransaction.setDTSendStart(dSendStart);
                        if (iStatus == 0)
                        {
                            oTransaction.setSent(true);
                            oTransaction.setDTSendComplete(DateTime.Now);
                        }
                        else
                        {
                            oTransaction.setError(true);
                            oTransaction.setErrorMsg(sLastError);
                        }
                        saveTransactions();
                    });
                }
            }).Start();
        }

        private void saveTransactions()
        {
            File.WriteAllText(m_sTransactionsFile, JsonConvert.SerializeObject(m_oTransactions));
            m_oTransactionAdapter.updateData(m_oTransactions);
            m_oTransactionAdapter.NotifyDataSetChanged();
        }

        private void TransactionClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // e.Position indexes m_oTransactions directly, which relies on the adapter showing the
            // list in the same order.
            Transaction oTransaction = m_oTransactions[e.Position];
            byte[] oImage = null;
            string sError = "";
            // Only finger 1's BMP file is shown. A nonzero return from readFile means failure,
            // reported with the text it placed in sError.
            if (Common.readFile(oTransaction.getFinger1FileNameBMP(), ref oImage, ref sError) != 0)
            {
                Common.makeAlert(this, "Display Image", sError);
                return;
            }

            Intent oIntent = new Intent(this, typeof(DisplayImageActivity));
            oIntent.PutExtra("Name", oTransaction.getStringForFinger(oTransaction.getFinger1()));
            oIntent.PutExtra("Image", oImage);
            StartActivity(oIntent);
        }

        private void TransactionsDismissed(int[] oPositions)
        {
            // Positions are removed in the order given, which must be highest first. For [5, 2],
            // removing 5 then 2 hits both rows; [2, 5] would shift the old row 5 to 4 and then
            // remove the row that began at 6.
            foreach (int iPosition in oPositions)
            {
                m_oTransactions.RemoveAt(iPosition);
            }
            saveTransactions();
        }
    }
}
