/*
 * Prepares the hub's services. The constructor loads modules from the Modules folder beside the
 * entry assembly. ConfigureServices registers the wrappers, the AutoMapper profiles found in those
 * modules, the database context and the connector and SignalR services, and sets process-wide
 * Newtonsoft.Json defaults and an optional outbound HTTP proxy read from configuration. Modules
 * must be loaded before ConfigureServices runs, because the AutoMapper registration scans them.
 */
using BraroLio.Modules;
using BraroLio.Shared;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.Database;
using BraroLio.Shared.Extensions;
using BraroLio.Shared.Helpers;
using BraroLio.Shared.Interfaces;
using BraroLio.Shared.Interfaces.Wrappers;
using BraroLio.Shared.Models;
using BraroLio.Shared.Querying;
using BraroLio.Shared.Wrappers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.EventLog;
using Microsoft.IdentityModel.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using OpenIddict.Validation.AspNetCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using OnPremiseConnectorHub.Services;
using Microsoft.AspNetCore.Http.Connections;
using OpenIddict.Abstractions;
using Serilog;

namespace OnPremiseConnectorHub;

public class Startup
{
    private readonly ModulesManager _modulesManager;
    private readonly JObjectWrapper jObjectWrapper;

    public Startup(IWebHostEnvironment env, IConfiguration configuration)
    {
        Configuration = configuration;

        _modulesManager = new ModulesManager(typeof(Program));
        // The path is built from the entry assembly's location, so modules load from beside the
        // executable whatever the working directory is.
        _modulesManager.LoadModules(Path.Combine(new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName, "Modules"));

        jObjectWrapper = new JObjectWrapper();
    }

    public IConfiguration Configuration { get; }

    // This method gets called by the runtime. Use this method to add services to the container.
    public void ConfigureServices(IServiceCollection services)
    {
        // Wrappers
        services.AddSingleton<IPathWrapper, PathWrapper>();
        services.AddSingleton<IFileWrapper, FileWrapper>();
        // The JSON converter below uses this same instance. IJObjectWrapper is registered again by
        // type further down, and the container returns the last registration when a single
        // IJObjectWrapper is resolved.
        services.AddSingleton<IJObjectWrapper>(jObjectWrapper);

        // Applies to every JsonConvert call made without its own settings, so DataTable values go
        // through the custom converter throughout the process.
        JsonConvert.DefaultSettings = () => new JsonSerializerSettings()
        {
            Converters = new List<JsonConverter>() { new DataTableJsonConverter(jObjectWrapper) }
        };

        var proxyIp = Configuration.GetValue<string>("ProxyIp");
        var proxyPort = Configuration.GetValue<string>("ProxyPort");
        var username = Configuration.GetValue<string>("ProxyUsername");
        var password = Configuration.GetValue<string>("ProxyPassword");
        var proxyBypass = Configuration.GetValue<string>("ProxyByPass");

        List<string>proxyBypassList = new List<string>();

        if(!proxyBypass.IsNullOrEmpty())
        {
            proxyBypassList = proxyBypass.Split(";").Select(x => x.Trim()).ToList();
        }              

        // IP and port are both required. The proxy replaces HttpClient.DefaultProxy for the whole
        // process and bypasses local addresses, and credentials are attached only when both
        // username and password are set.
        if (!proxyIp.IsNullOrEmpty() && !proxyPort.IsNullOrEmpty())
        {
            Log.Logger.Information("Trying to create proxy for http://" + proxyIp + ":" + proxyPort);

            System.Net.ICredentials credential = null;
            if (!username.IsNullOrEmpty() && !password.IsNullOrEmpty())
            {
                credential = new NetworkCredential(username, password);
            }

            HttpClient.DefaultProxy = new WebProxy($"http://{proxyIp}:{proxyPort}/", true, proxyBypassList.ToArray(), credential);
            Log.Logger.Information($"Proxy set to http://{proxyIp}:{proxyPort}/");
        }   

        //AutoMapper
        services.AddAutoMapper(_modulesManager.GetImplementations<AutoMapper.Profile>().ToArray());

        //Databse Context
        services.AddDbContext<BraroLioDbContext>();

        //ModulesManagers
        services.AddSingleton<IModulesManager>(_modulesManager);
        services.AddSingleton<IPathWrapper, PathWrapper>();
        services.AddSingleton<IFileWrapper, FileWrapper>();
        services.AddSingleton<IJObjectWrapper, JObjectWrapper>();
        services.AddSingleton<BraroLio.Shared.BusinessHoursNS.IBusinessHoursOperations, BraroLio.Shared.BusinessHoursNS.BusinessHoursOperations>();

        services.AddSingleton<IQuerier, Querier>();
        services.AddSingleton<IBaseConnectorHelper, BaseConnectorHelper>();

        services.AddSingleton<ConnectorTypesManager>();   

        services.AddHttpClient();

        // One SignalRService instance serves as ISignalRService and as the hosted service, so the
        // hosted lifecycle and ConnectorService use the same object.
        services.AddSingleton<SignalRService>();
        services.AddSingleton<ISignalRService>(provider => provider.GetRequiredService<SignalRService>());
        services.AddHostedService(provider => provider.GetRequiredService<SignalRService>());
        // Registered as a singleton, so the connector dictionaries live as long as the process.
        services.AddSingleton<OnPremiseConnectorHub.Services.IConnectorService, ConnectorService>();

        services.AddMemoryCache();
    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(IApplicationBuilder app)
    {
        // Runs once while the host builds its request pipeline and only writes a startup message.
        Log.Logger.Information("OnPremise Hub started");
    }
}
