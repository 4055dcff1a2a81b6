using System;
using System.Reflection;

namespace TALRORO.Common.Util
{
    /// <summary>
    /// Lazily created single instance of T. The first Instance read creates T through its
    /// parameterless constructor and then calls its Initilize() by reflection.
    /// </summary>
    public abstract class Singleton<T> where T : class
    {
        private static T instance;
        private static object m_locker = new object();
        protected abstract void Initilize();
        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (m_locker)
                    {
                        if (instance == null)
                        {
                            Type type = typeof(T);
                            T obj = Activator.CreateInstance(type, true) as T;
                            MethodInfo mi = type.GetMethod("Initilize", BindingFlags.NonPublic | BindingFlags.Instance);
                            mi.Invoke(obj, null);
                            // Published only after Initilize, so no other thread sees a half-made instance.
                            instance = obj;
                        }
                    }
                }
                return instance;
            }
        }
    }
}
