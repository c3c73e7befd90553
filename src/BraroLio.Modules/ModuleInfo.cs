/*
 * Pairs a loaded assembly with its module directory's name and path.
 */
using System.Reflection;

namespace BraroLio.Modules;

public class ModuleInfo
{
    public string Name { get; set; }
    public Assembly Assembly { get; set; }
    public string Path { get; set; }
}
