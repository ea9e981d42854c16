/*
 * Finds and runs plug-in components by reflection. LoadAllBinDirectoryAssemblies loads DLLs under
 * the application base directory, and GetLoadableTypes lists the types of an assembly that loaded.
 * The other methods create a fresh instance of a type through its parameterless constructor and
 * call a public method on it by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace torrelio.MicroFlow.Util
{
    public static class ComponentHelper
    {
        /// <summary>
        /// When some types fail, ReflectionTypeLoadException still holds the rest, with nulls for
        /// the failures. Filtering out the nulls gives a partial list instead of an exception.
        /// </summary>
        public static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException("assembly");
            }
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        public static List<Assembly> LoadAllBinDirectoryAssemblies()
        {
            var assemblies = new List<Assembly>();

            // Subfolders are searched too; the pattern matches any file name that contains
            // Component and ends in .dll.
            var dllFiles = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*Component*.dll", SearchOption.AllDirectories);

            foreach (var dll in dllFiles)
            {
                try
                {
                    // Files that fail to load or are not managed assemblies are skipped; other
                    // exceptions propagate.
                    var assembly = Assembly.LoadFile(dll);
                    assemblies.Add(assembly);
                }
                catch (FileLoadException)
                {
                }
                catch (BadImageFormatException)
                {
                    // If a BadImageFormatException exception is thrown, the file is not an assembly.
                }
            }

            return assemblies;
        }

        public static void InvokeComponent(Type type, object componentBag)
        {
            if (type != null)
            {
                // A type with no public Execute is ignored; overloaded Execute methods make
                // GetMethod throw AmbiguousMatchException.
                var methodInExecuted = type.GetMethod("Execute");

                if (methodInExecuted != null)
                {
                    var parametersMethodInExecuted = methodInExecuted.GetParameters();

                    var componentClass = Activator.CreateInstance(type);

                    // When Execute has any parameters, exactly one argument, componentBag, is
                    // passed, which fits an Execute that takes a single parameter.
                    if (parametersMethodInExecuted.Length == 0)
                    {
                        methodInExecuted.Invoke(componentClass, null);
                    }
                    else
                    {
                        var parametrosArray = new object[] { componentBag };
                        methodInExecuted.Invoke(componentClass, parametrosArray);
                    }
                }
            }
        }

        /// <summary>
        /// The type must have a public GetComponentName method; without one, or with a null result,
        /// the call throws NullReferenceException. GetComponentSample below follows the same rule.
        /// </summary>
        public static string GetComponentName(Type type)
        {
            var method = type.GetMethod("GetComponentName");
            var componentClass = Activator.CreateInstance(type);
            return method.Invoke(componentClass, null).ToString();
        }

        public static string GetComponentSample(Type type)
        {
            var method = type.GetMethod("GetComponentSample");
            var componentClass = Activator.CreateInstance(type);
            return method.Invoke(componentClass, null).ToString();
        }
    }
}
