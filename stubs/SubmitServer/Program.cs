// Stand-in for the device-info submit server: listens on 127.0.0.1 at the port given, records each submission
// (printed and appended to the file given, submissions.txt by default) and refuses one with an empty field.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;

namespace SubmitServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args.Length > 1 ? args[1] : "submissions.txt");
            Console.WriteLine("Submit server on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int iPort, string sFile)
        {
            HttpListener oListener = new HttpListener();
            oListener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
            oListener.Start();
            new Thread(() =>
            {
                while (oListener.IsListening)
                {
                    HttpListenerContext oContext = oListener.GetContext();
                    var oForm = HttpUtility.ParseQueryString(new StreamReader(oContext.Request.InputStream).ReadToEnd());
                    string sShellNum = oForm["ShellNum"] ?? "";
                    string sScannerNum = oForm["ScannerNum"] ?? "";
                    string sReply = "Submitted serial " + sShellNum + ", scanner " + sScannerNum;
                    if (sShellNum.Trim().Length == 0 || sScannerNum.Trim().Length == 0)
                    {
                        oContext.Response.StatusCode = 400;
                        sReply = "Refused: serial number and scanner number are required";
                    }
                    else
                    {
                        File.AppendAllText(sFile, DateTime.Now.ToString("s") + "\t" + sShellNum + "\t" + sScannerNum + "\n");
                    }
                    Console.WriteLine(sReply);
                    using (StreamWriter oWriter = new StreamWriter(oContext.Response.OutputStream))
                        oWriter.Write(sReply);
                }
            }) { IsBackground = true }.Start();
            return oListener;
        }
    }
}
