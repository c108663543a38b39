/*
 * Service container contract for the adapter. It registers implementation types against contract
 * types and resolves instances by creating new ones, reusing existing ones, or looking them up by
 * key. For keyed lookups, created reports whether a new instance was made. It also lists extension
 * registrations, and is hidden from editor browsing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace GalnoDex.Net.Adapter
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IAdapterFactory
    {
        T CreateInstance<T>(params object[] args) where T : class;
        object CreateInstance(Type serviceType, params object[] args);
        T GetOrCreateInstance<T>(params object[] args) where T : class;
        object GetOrCreateInstance(Type serviceType, params object[] args);
        TInstance GetOrCreateKeyedInstance<TInstance>(object key, out bool created, params object[] args) where TInstance : class;
        T GetInstance<T>() where T : class;
        object GetInstance(Type serviceType);
        void RegisterService<TQuery, TImpl>();
        Type GetRegistration<TQuery>();
        IEnumerable<(Type Contract, Type Implementation)> GetRegisteredExtensionServices();
    }
}
