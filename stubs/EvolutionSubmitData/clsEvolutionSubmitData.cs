// Replacement for the device-info submit client library: posts the serial and scanner number over HTTP.
// SYMEVIO_SUBMIT_URL, when set, takes the place of the URL the app names (no run may reach that address).
// As on a phone, the post is refused on the UI thread.
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace EvolutionSubmitData
{
    public class clsEvolutionSubmitData
    {
        private readonly string m_sUrl;

        public clsEvolutionSubmitData(string sUrl, int iMode)
        {
            m_sUrl = Environment.GetEnvironmentVariable("SYMEVIO_SUBMIT_URL") ?? sUrl;
        }

        // Throws with the server's message when it refuses the submission.
        public void submitData(string sShellNum, string sScannerNum)
        {
            if (Android.OS.Looper.MyLooper() == Android.OS.Looper.MainLooper)
                throw new Android.OS.NetworkOnMainThreadException();
            using HttpClient oClient = new HttpClient();
            FormUrlEncodedContent oForm = new FormUrlEncodedContent(new Dictionary<string, string> { { "ShellNum", sShellNum }, { "ScannerNum", sScannerNum } });
            HttpResponseMessage oResponse = oClient.PostAsync(m_sUrl, oForm).GetAwaiter().GetResult();
            string sMessage = oResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!oResponse.IsSuccessStatusCode)
                throw new Exception(sMessage);
        }
    }
}
