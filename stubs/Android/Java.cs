// Stand-in for the Java side of the Android host (Java.Lang, Java.IO, Java.Util, Java.Interop): only what the app calls, working on this machine.
using System;
using System.IO;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        internal object m_oValue;

        public static implicit operator Object(string sValue) { return new Object { m_oValue = sValue }; }
        public static implicit operator Object(byte[] oValue) { return new Object { m_oValue = oValue }; }
        public static implicit operator Object(int iValue) { return new Object { m_oValue = iValue }; }
        public static explicit operator string(Object oValue) { return (string)oValue.m_oValue; }
        public static explicit operator byte[](Object oValue) { return (byte[])oValue.m_oValue; }
        public static explicit operator int(Object oValue) { return (int)oValue.m_oValue; }

        public void Dispose() { }
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string sMessage) : base(sMessage) { }
    }

    public class Thread : Object
    {
        public string Name { get; set; }

        public virtual void Run() { }

        public void Start()
        {
            new System.Threading.Thread(Run) { IsBackground = true }.Start();
        }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string sMessage) : base(sMessage) { }
    }

    public class File : Java.Lang.Object
    {
        public File(string sPath) { AbsolutePath = Path.GetFullPath(sPath); }
        public string AbsolutePath { get; }
    }

    public class FileOutputStream : Java.Lang.Object
    {
        private readonly string m_sPath;
        public FileOutputStream(string sPath) { m_sPath = sPath; }
        /// <summary>
        /// Each call replaces the whole file here, while a Java FileOutputStream keeps the file
        /// open and appends each write after the last.
        /// </summary>
        public void Write(byte[] oData) { System.IO.File.WriteAllBytes(m_sPath, oData); }
        public void Close() { }
    }

    public class RandomAccessFile : Java.Lang.Object
    {
        private readonly FileStream m_oStream;
        public RandomAccessFile(File oFile, string sMode) { m_oStream = new FileStream(oFile.AbsolutePath, FileMode.Open, FileAccess.Read); }
        public long Length() { return m_oStream.Length; }
        public void ReadFully(byte[] oData) { m_oStream.ReadExactly(oData); }
        public void Close() { m_oStream.Close(); }
    }
}

namespace Java.Util
{
    public class UUID : Java.Lang.Object
    {
        /// <summary>
        /// The string is ignored here and no value is kept, whereas Java parses it and throws
        /// IllegalArgumentException for a malformed UUID.
        /// </summary>
        public static UUID FromString(string sUuid) { return new UUID(); }
    }
}

namespace Java.Interop
{
    // android:onClick in a layout calls the activity's method of that name.
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string sName) { }
    }
}
