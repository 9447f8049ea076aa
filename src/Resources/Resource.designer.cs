// Written by hand here, as the Xamarin build would generate it from the files under Resources/.
namespace SymeVio
{
    public partial class Resource
    {
        public partial class Color
        {
            public const int alternate_row = 2130837506;
            public const int no_hit = 2130837519;
            public const int hit = 2130837520;
            public const int possible_hit = 2130837521;
        }

        public partial class Id
        {
            public const int btnCancel = 2131034112;
            public const int btnConnect = 2131034113;
            public const int btnDeviceInfo = 2131034114;
            public const int btnOK = 2131034115;
            public const int btnSearchDevice = 2131034116;
            public const int btnSubmit = 2131034117;
            public const int btnSubmitData = 2131034118;
            public const int imageView1 = 2131034119;
            public const int listViewNewDevice = 2131034120;
            public const int listViewPairedDevice = 2131034121;
            public const int listViewTransactions = 2131034122;
            public const int MachineName = 2131034123;
            public const int PhoneIMEI = 2131034124;
            public const int PhoneSerial = 2131034125;
            public const int ScannerNum = 2131034126;
            public const int ScannerSDK = 2131034127;
            public const int SerialNumber = 2131034128;
            public const int titleNewDevices = 2131034129;
            public const int titlePairedDevices = 2131034130;
            public const int VersionNumber = 2131034131;
            public const int transactionRow = 2131034168;
        }

        public partial class Layout
        {
            public const int device_info_form = 2131165184;
            public const int device_list = 2131165185;
            public const int device_name = 2131165186;
            public const int display_image = 2131165187;
            public const int main = 2131165188;
            public const int submit_info_dialog = 2131165189;
            public const int transaction_row = 2131165193;
        }

        public partial class String
        {
            public const int actionbar_title_DeviceInfoActivity = 2131230720;
            public const int app_name = 2131230721;
            public const int none_found = 2131230722;
            public const int none_paired = 2131230723;
            public const int scanning = 2131230724;
            public const int select_device = 2131230725;
            public const int title_connected_to = 2131230726;
            public const int title_connecting = 2131230727;
            public const int title_listening = 2131230728;
            public const int title_not_connected = 2131230729;
        }
    }
}
