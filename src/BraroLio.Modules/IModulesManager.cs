/*
 * Contract for listing loaded assemblies, finding concrete classes of a type, and constructing
 * them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BraroLio.Modules;

public interface IModulesManager
{
    IEnumerable<Assembly> GetAssemblies();
    IEnumerable<Type> GetImplementations<T>() where T : class;
    IEnumerable<T> GetInstances<T>(params object[] args) where T : class;
}
