// The start, standing in for an Android phone: boots the app's MainLauncher activity with the phone data folder
// given as the first argument, prints the screen and takes typed commands (see README) until "quit".
using System;
using Android.Runtime;

Phone.Boot(args.Length > 0 ? args[0] : "phone", typeof(SymeVio.MainActivity).Assembly);
Console.Write(Phone.Execute("show"));
for (string sLine = Console.ReadLine(); sLine != null && sLine.Trim() != "quit"; sLine = Console.ReadLine())
{
    if (sLine.Trim().Length > 0)
        Console.Write(Phone.Execute(sLine));
}
Phone.Shutdown();
