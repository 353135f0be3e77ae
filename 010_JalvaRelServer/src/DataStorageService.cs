/*
 * Holds one lazily created IDataStorage. Init sets the factory and drops any existing instance,
 * and the next read of Current builds a new one under Lock.
 */
using JalvaRel.Data;
using System;

namespace JalvaRel.Server.DB
{
    public static class DataStorageService
    {
        public static IDataStorage current = null;

        static DataStorageService()
        {
            Lock = new object();
            current = null;
            StorageInitializer = () =>
            {
                // Reading Current before Init, or before a value has been set, throws this.
                throw new InvalidOperationException("Data storage initializer is not set");
            };
        }

        public static void Init(Func<IDataStorage> storageInitializer)
        {
            if (current != null)
            {
                lock (Lock) current = null;
            }
            StorageInitializer = storageInitializer;
        }

        public static Func<IDataStorage> StorageInitializer { get; private set; }

        private static object Lock { get;  }

        public static IDataStorage Current
        {
            get {
                lock (Lock)
                {
                    // The factory runs inside the lock, so concurrent readers get a single
                    // instance. If it throws, current stays null and the next read tries again.
                    if (current == null) current = StorageInitializer();
                    return current;
                }
            }
            set
            {
                lock (Lock) current = value;
            }
        }
    }
}
