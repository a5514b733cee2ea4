// Stand-in of the Android host (Xamarin.Android's Java.Lang.Object and Java.IO.File): plain, only the members the
// project's code calls.
using System;

namespace Java.Lang
{
    /// <summary>Base of the classes that Android objects derive from; disposable as Xamarin.Android's is.</summary>
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace Java.IO
{
    /// <summary>A path on this machine's file system.</summary>
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            AbsolutePath = System.IO.Path.GetFullPath(path);
        }

        public string AbsolutePath { get; }

        public override string ToString() => AbsolutePath;
    }
}
