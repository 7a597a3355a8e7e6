/*
 * Starts the web host, sets up the request pipeline and supplies the MySQL connection string used
 * by every controller. The host listens on port 8202 on all interfaces and serves static pages,
 * with Default.html as the directory default. It also serves attribute-routed controller actions
 * that share an in-memory session store.
 */
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

namespace DraraTia
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseUrls("http://*:8202");
                    webBuilder.UseStartup<Startup>();
                });
    }

    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // 注册控制器类
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers();
            // Session data lives in this in-process cache, so sessions are lost on restart and are
            // not shared between instances.
            services.AddDistributedMemoryCache();
            // 跨站请求不带会话 Cookie，账户与配置的修改须由本站页面发出
            services.AddSession(options => options.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Strict);
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Session must be added before the endpoints so that controller actions can read and
            // write HttpContext.Session.
            app.UseSession();

            DefaultFilesOptions defaultFileOptions = new DefaultFilesOptions();
            defaultFileOptions.DefaultFileNames.Clear();
            defaultFileOptions.DefaultFileNames.Add("Default.html");
            // Default-file rewriting only changes the path, so it must come before UseStaticFiles,
            // which then serves Default.html for "/" or for a folder.
            app.UseDefaultFiles(defaultFileOptions);

            app.UseStaticFiles();
            app.UseRouting();

            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

        }
    }

    public static class WebConStr
    {
        /// <summary>
        /// The DRARATIA_CONNSTR environment variable wins when it is set and non-empty; otherwise
        /// the fallback differs only by host, using localhost on Windows and the datamysql host
        /// elsewhere.
        /// </summary>
        public static string GetConnStr()
        {
            string connStr = System.Environment.GetEnvironmentVariable("DRARATIA_CONNSTR");
            if (!string.IsNullOrEmpty(connStr)) return connStr;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                connStr = "server=localhost;user id=root;password=<password>;database=dalsaraproductlines; pooling=true;";
            }
            else
            {
                connStr = "server=datamysql;user id=root;password=<password>;database=dalsaraproductlines; pooling=true;";
            }
            return connStr;
        }
    }
}
