// Stand-in for Android: the Java classes that the app uses (Java.Lang.Object, Java.IO.File).
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
        }

        public File(File parent, string child) : this(System.IO.Path.Combine(parent.Path, child))
        {
        }

        public string Path { get; private set; }

        public bool Exists()
        {
            return System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
        }

        /// <summary>
        /// This gives true for a directory that already exists, where Java's mkdirs gives false.
        /// </summary>
        public bool Mkdirs()
        {
            return System.IO.Directory.CreateDirectory(Path).Exists;
        }
    }
}
