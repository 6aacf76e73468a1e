/*
 * Gives each T one shared instance, created on first Instance access by a Lazy<T>. The Lazy<T>
 * calls T's constructor, even a non-public one, then calls Initialize when T implements
 * IInitializable.
 */
using System;
using System.Diagnostics;

namespace Utilities
{
    public abstract class SingletonBase<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() =>
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);

            (instance as IInitializable)?.Initialize();

            return instance;
        });

        protected SingletonBase()
        {
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never), DebuggerNonUserCode]
        public static T Instance => _instance.Value;
    }
}
