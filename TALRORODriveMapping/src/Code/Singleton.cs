/*
 * Lazily creates one instance of T on the first read of Instance, using a double-checked lock on
 * m_locker. The object is built with Activator and its Initilize is invoked by reflection before
 * it is published.
 */
using System;
using System.Reflection;

namespace TALRORO.DriveMapping.Code
{
    public abstract class Singleton<T> where T:class
    {
        private static T instance;
        private static object m_locker = new object();
        protected abstract void Initilize();
        public static T Instance
        {
            get
            {
                if(instance == null)
                {
                    lock (m_locker)
                    {
                        if(instance == null)
                        {
                            Type type = typeof(T);
                            T created = Activator.CreateInstance(type) as T;
                            MethodInfo mi = type.GetMethod("Initilize", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            mi.Invoke(created, null);
                            // The volatile write lets threads reading instance outside the lock
                            // see it fully initialised.
                            System.Threading.Volatile.Write(ref instance, created);
                        }
                    }
                }
                return instance;
            }
        }

        protected Singleton()
        {

        }
    }
}
