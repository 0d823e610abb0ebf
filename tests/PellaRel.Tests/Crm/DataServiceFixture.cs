using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ninject;
using Ninject.Modules;
using PellaRel.Addin.Outlook.Common;
using PellaRel.Addin.Outlook.Common.Abstract;
using PellaRel.Addin.Outlook.Storage.Cache;
using PellaRel.Addin.Outlook.Storage.Crm;

namespace PellaRel.Tests.Crm
{
    /// <summary>
    /// Runs the data service stand-in (stubs/DataService) on a free port of 127.0.0.1 and builds the
    /// add-in's CRM storage as its modules join it, with settings that name that port.
    /// </summary>
    public sealed class DataServiceFixture : IDisposable
    {
        public const string Database = "3f2b8c1e-5a7d-4e9b-b1c2-0d4e6f8a9b10";

        // Each fixture starts its own stand-in with fresh records, all on one port of the test run, as
        // the add-in keeps record links in static caches.
        private static readonly Lazy<int> runPort = new Lazy<int>(FreePort);

        private readonly int port;
        private readonly Process process;

        public DataServiceFixture() : this(runPort.Value, 3600)
        {
        }

        internal DataServiceFixture(int tokenSeconds) : this(FreePort(), tokenSeconds)
        {
        }

        private DataServiceFixture(int port, int tokenSeconds)
        {
            this.port = port;
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var exe = Path.Combine(folder, "DataService.exe");
            var arguments = string.Format("{0} \"{1}\" {2}", port, Path.Combine(folder, "data.json"), tokenSeconds);
            var mono = Type.GetType("Mono.Runtime") != null;
            process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Dispose();

            // The first line says it listens; the request log after it is read and dropped.
            process.StandardOutput.ReadLine();
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        public IKernel CreateKernel(string password = "Spring-2026")
        {
            // The metadata cache file goes beside the cache database (app.config), under %APPDATA%: a
            // folder of this test run's own, as other runs may use theirs at the same time.
            if (Environment.GetEnvironmentVariable("APPDATA") == null)
            {
                Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Path.GetTempPath(), "PellaRel.Tests.Crm" + Process.GetCurrentProcess().Id));
            }

            var kernel = new StandardKernel(new CrmStorageModule(), new CacheStorageModule(), new SettingsModule());
            var settings = kernel.Get<ISettingsProvider>().GetSettings();
            settings.CrmServerUrl = "http://127.0.0.1:" + port + "/";
            settings.CrmUser = "john.smith@example.com";
            settings.CrmPassword = PellaRel.Common.Utils.EncryptString(password);
            return kernel;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public class SettingsModule : NinjectModule
        {
            public override void Load()
            {
                Bind<ISettingsProvider>().To<SettingsProvider>().InSingletonScope();
            }
        }

        public class SettingsProvider : ISettingsProvider
        {
            private readonly Settings settings = new Settings();

            public event Action SettingsChanged;

            public Settings GetSettings()
            {
                return settings;
            }

            public void SaveSettings(Settings changed)
            {
                settings.Update(changed);
                SettingsChanged?.Invoke();
            }
        }
    }
}
