/*
 * Builds service implementations from contract types. The static constructor registers two
 * messaging contracts by implementation class name, GetService looks up T by its
 * assembly-qualified name, and ServiceMap resolves the stored name by reflection, checks that it
 * implements T and creates a new instance. GetService throws InvalidOperationException when the
 * lookup gives false.
 */
using System;
using System.Collections.Concurrent;
using Kingdee.BOS.Mobile.App.Core;

namespace Kingdee.BOS.Mobile.Contract
{
    /// <summary>
    /// 移动服务工厂：按契约创建已注册的服务实现
    /// </summary>
    public static class ServiceFactory
    {
        public static readonly ServiceMap _mapServer = new ServiceMap();

        static ServiceFactory()
        {
            _mapServer.Add(typeof(IDingDingService), typeof(DingDingService).AssemblyQualifiedName);
            _mapServer.Add(typeof(IOtherOpenService), typeof(OtherOpenService).AssemblyQualifiedName);
        }

        public static T GetService<T>(Context ctx)
        {
            T service;
            if (!_mapServer.TryGetRegisteredService(typeof(T).AssemblyQualifiedName, out service))
            {
                throw new InvalidOperationException("No service registered for " + typeof(T).FullName);
            }
            return service;
        }
    }

    /// <summary>
    /// 契约到实现类（"类型, 程序集"）的注册表
    /// </summary>
    public class ServiceMap
    {
        private readonly ConcurrentDictionary<string, string> _types = new ConcurrentDictionary<string, string>();

        public void Add(Type contract, string implementation)
        {
            // Registering a contract again replaces its earlier implementation, so the last Add
            // wins.
            _types[contract.AssemblyQualifiedName] = implementation;
        }

        /// <summary>
        /// Creates the service registered under the key; false when none is registered or its class cannot be created.
        /// </summary>
        public bool TryGetRegisteredService<T>(string key, out T service)
        {
            service = default(T);
            string implementation;
            if (!_types.TryGetValue(key, out implementation))
            {
                return false;
            }
            // Name matching ignores case, and a name that cannot be resolved gives null instead of
            // throwing, which ends in false below.
            Type type = Type.GetType(implementation, false, true);
            if (type == null || !typeof(T).IsAssignableFrom(type))
            {
                return false;
            }
            // A new instance is made on every call; nothing is cached.
            service = (T)Activator.CreateInstance(type);
            return true;
        }
    }
}
