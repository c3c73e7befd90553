/*
 * Loads assemblies from the subdirectories of a root folder and keeps those whose full name
 * contains their directory's name. Queries then scan the exported concrete classes of the assembly
 * defining the base type, plus each kept module assembly, and can construct every match with
 * shared arguments. LoadModules must run before the queries for module types to appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace BraroLio.Modules;

public class ModulesManager : IModulesManager
{
    private readonly Type _baseType;
    private readonly List<ModuleInfo> _modules = new List<ModuleInfo>();

    public ModulesManager(Type baseType)
    {
        _baseType = baseType;
    }

    public void LoadModules(string modulesRootLocation)
    {
        // Clearing first makes a repeated load replace the recorded modules instead of appending
        // to them.
        _modules.Clear();
        var dir = new DirectoryInfo(modulesRootLocation);
        var modulesDirectories = dir.GetDirectories();

        foreach (var moduleDir in modulesDirectories)
        {
            // Every DLL anywhere under the module directory is tried, dependencies included; the
            // name check below decides which ones count.
            var dllFiles = moduleDir.GetFileSystemInfos("*.dll", SearchOption.AllDirectories);
            {
                foreach (var file in dllFiles)
                {
                    Assembly module = null;
                    try
                    {
                        module = AssemblyLoadContext.Default.LoadFromAssemblyPath(file.FullName);
                    }
                    catch (System.IO.FileLoadException loadEx) when (
                        loadEx.Message == "Assembly with same name is already loaded")
                    {
                        // A same-named assembly already in the default context is fetched by its
                        // simple file name instead.
                        module = Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(file.Name)));
                    }
                    catch (Exception)
                    {
                    }

                    // Other load failures leave module null, so the file is skipped. For example,
                    // under directory Blog, BraroLio.Blog.dll is kept but Shared.dll is not.
                    if (module != null && module.FullName != null && module.FullName.Contains(moduleDir.Name))
                    {
                        _modules.Add(new ModuleInfo()
                        {
                            Name = moduleDir.Name, Assembly = module, Path = moduleDir.FullName
                        });
                    }
                }
            }
        }
    }

    public IEnumerable<Assembly> GetAssemblies()
    {
        // This is a deferred query, so it shows whatever LoadModules has recorded when it is
        // enumerated.
        return _modules.Select(x => x.Assembly);
    }

    public IEnumerable<Type> GetImplementations<T>() where T : class
    {
        IEnumerable<Type> hostTypes = _baseType.Assembly.GetExportedTypes()
            .Where(x => !x.IsAbstract && x.IsClass && typeof(T).IsAssignableFrom(x));

        // Host types come first, then module types in load order; null assemblies add nothing.
        var moduleTypes = _modules.Select(x => x.Assembly)
            .SelectMany(x => x == null ? Array.Empty<Type>() : x.GetExportedTypes())
            .Where(x => !x.IsAbstract && x.IsClass && typeof(T).IsAssignableFrom(x));
        return hostTypes.Concat(moduleTypes);
    }

    public IEnumerable<T> GetInstances<T>(params object[] args) where T : class
    {
        var implementations = GetImplementations<T>();
        var instances = new List<T>();
        foreach (var type in implementations)
        {
            // Every type gets the same args, so each needs a matching constructor or Activator
            // throws.
            var instance = (T)Activator.CreateInstance(type, args);
            if (instance != null)
            {
                instances.Add(instance);
            }
        }

        return instances;
    }
}
