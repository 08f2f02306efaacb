/*
 * Runs the sync as a generic host. Configuration comes from the program directory and the command
 * line, is copied into static settings, and Worker is registered as a hosted service that Run
 * keeps alive until shutdown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MyHR.AlDd.Class;
using MyHRDAL;
using System;

namespace HrDDCardAutoSyn
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        /// <summary>
        /// appsettings.json 的连接字符串、数据库类型和钉钉接口地址交给数据访问和钉钉接口类，Worker 作为后台服务
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureServices((context, services) =>
                {
                    THRDAL.ConnectionString = context.Configuration.GetConnectionString("HrDb");
                    // DBType must name a member of the DBType enum; a missing or unknown value
                    // throws during Build, so the host never starts.
                    THRDAL.DBType = Enum.Parse<DBType>(context.Configuration["DBType"]);
                    DdEnterpriseBusiness.ApiUrl = context.Configuration["DingTalkApiUrl"];
                    services.AddHostedService<Worker>();
                });
        }
    }
}
