using Microsoft.AspNetCore.Mvc;
using net.syreRa.Repository;
using net.syreRa.WebApi;
using net.syreRa.WebApi.Filters;
using net.syreRa.WebApi.FrameworkExtensions;
using net.syreRa.WebApi.Helper;

net.syreRa.WebApi.WebApplication.Start(args, setupService: (services, configuration, environment) =>
{
    services.SetupHealthCheck(builder => builder.AddRedisCheck());
    services.SetupSwagger("Example", "v1", Path.Combine(AppContext.BaseDirectory, "Example.xml"));
    services.ConfigElmah(environment);
    services.SetupEvents(() => services.AddHostedService<ApiTimerService>());
    services.Configure<MvcOptions>(options => options.Filters.Add<ApiTimerFilter>());
});
