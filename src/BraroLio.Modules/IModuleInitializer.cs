using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace BraroLio.Modules;

/// <summary>
/// Represents a configuration interface for modules that initializes the services and configurations of each module.
/// </summary>
public interface IModuleInitializer
{
    /// <summary>
    /// Configures services provided by the extension and registers them with the service container of the host.
    /// </summary>
    /// <param name="containerBuilder">The container builder used to register the services.</param>
    void ConfigureServices(ContainerBuilder containerBuilder);
    /// <summary>
    ///  Is typically used to set up middleware and HTTP request handling pipelines specific to a module.
    /// It takes the application-wide IApplicationBuilder object and configures middleware or other components 
    /// needed to handle HTTP requests and responses within the context of a particular module.
    /// </summary>
    void Configure(IApplicationBuilder app, IWebHostEnvironment env);
}
