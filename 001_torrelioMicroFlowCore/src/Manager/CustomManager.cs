/*
 * Creates ICustomAssembly instances by loading a named DLL from the directory of the executing
 * assembly and instantiating a class by its full name. Each instance is cached in a static
 * dictionary keyed by assembly name plus class name, so later requests return the same object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using torrelio.MicroFlow.Model.Interface;

namespace torrelio.MicroFlow.Core.Manager
{
    public static class CustomManager
    {
        private static Lazy<IDictionary<string, ICustomAssembly>> _customsDictionary =
            new Lazy<IDictionary<string, ICustomAssembly>>(() => new Dictionary<string, ICustomAssembly>());

        public static ICustomAssembly GetCustomAssemblyInstance(string assemblyName, string className)
        {
            ICustomAssembly instance;

            // The key is a plain concatenation: "Ext" plus "Calc" gives "ExtCalc".
            if (!_customsDictionary.Value.ContainsKey(assemblyName + className))
            {
                instance = ResolveAssembly(assemblyName, className);
                if (instance != null)
                    _customsDictionary.Value.Add(assemblyName + className, instance);
            }

            instance = _customsDictionary.Value[assemblyName + className];

            return instance;
        }

        private static ICustomAssembly ResolveAssembly(string assemblyName, string className)
        {
            // The ".dll" suffix is stripped so the name also serves as the namespace. For example,
            // "Ext.dll" with class "Rules" loads Ext.dll and looks up type "Ext.Rules".
            assemblyName = assemblyName.Replace(".dll", string.Empty);
            var dir = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
            var assemblyPath = Path.Combine(dir, assemblyName + ".dll");
            var assembly = Assembly.LoadFrom(assemblyPath);
            var t = assembly.GetType(assemblyName + "." + className);

            return (ICustomAssembly)Activator.CreateInstance(t);
        }
    }

}
