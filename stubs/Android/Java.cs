// Stands in for Java.Lang (the Java object peer and class handle) and Android.Runtime (JNI
// handle ownership and generated-enum marker) of Xamarin.Android: no JVM here, plain .NET objects.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Object()
        {
        }

        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>The class of a .NET type, as Java's Class.</summary>
    public sealed class Class : Object
    {
        public Type Type { get; private set; }

        public static Class FromType(Type type) => new Class { Type = type };
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1,
        TransferGlobalRef = 2
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
