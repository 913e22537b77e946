using AlraNix.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The web program's start: what Global.asax.cs and App_Start/* did under System.Web.
var builder = WebApplication.CreateBuilder(args);
ConfigurationHelper.Init(builder.Configuration, builder.Environment.ApplicationName, "/");

builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddSession();
builder.Services.AddControllersWithViews().AddNewtonsoftJson();

var app = builder.Build();
AppServicesHelper.Services = app.Services;

app.UseStaticFiles();
app.UseRouting();
app.UseSession();
app.MapControllerRoute("Default", "{controller=Login}/{action=LogOn}/{id?}");
app.Run();

public partial class Program { }
