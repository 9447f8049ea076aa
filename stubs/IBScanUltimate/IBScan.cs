// Stand-in for the fingerprint scanner's SDK (a device, not to be had here): the app only names the type.
namespace Com.Integratedbiometrics.Ibscanultimate
{
    public class IBScan : Java.Lang.Object
    {
    }
}
