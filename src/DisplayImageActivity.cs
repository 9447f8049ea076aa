/*
 * A full-screen viewer for one image passed in the starting Intent: the "Image" extra holds
 * encoded bytes that BitmapFactory decodes, and "Name" becomes the action bar subtitle. Tapping
 * the image or the back arrow finishes the activity.
 */
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Content.PM;
using Java.Interop;
using Android.Text.Method;

namespace SymeVio
{
    [Activity(Label = "DisplayImageActivity", ConfigurationChanges = (ConfigChanges.Orientation | ConfigChanges.ScreenSize), Theme = "@style/AppTheme", ScreenOrientation = ScreenOrientation.FullUser)]
    class DisplayImageActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            ActionBar.SetTitle(Resource.String.actionbar_title_DeviceInfoActivity);
            ActionBar.SetDisplayHomeAsUpEnabled(true);
            SetContentView(Resource.Layout.display_image);

            string sFingerName = Intent.GetStringExtra("Name");
            ActionBar.Subtitle = sFingerName;

            // The caller must supply "Image"; a missing extra is null, and image.Length would then
            // throw.
            byte[] image = Intent.GetByteArrayExtra("Image");

            ImageView iv = (ImageView)FindViewById(Resource.Id.imageView1);
            // DecodeByteArray returns null for bytes it cannot decode, and the view then shows no
            // image.
            Bitmap bm = BitmapFactory.DecodeByteArray(image, 0, image.Length);
            iv.SetImageBitmap(bm);
            // FitCenter scales the whole bitmap to fit the view and keeps its aspect ratio.
            iv.SetScaleType(ImageView.ScaleType.FitCenter);
            iv.Click += delegate
            {
                btnCancel_Click(null);
            };

        }

        // Handles action bar back arrow
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                this.btnCancel_Click(null);
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        [Export("btnCancel_Click")]
        public void btnCancel_Click(View view)
        {
            this.Finish();
        }
    }
}
