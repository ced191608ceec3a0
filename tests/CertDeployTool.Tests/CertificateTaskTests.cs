/*
 * Runs CertificateTask against the CertSvc stub, which runs as a separate dotnet process, and
 * checks its effects through files. These are certificates.json, which is both read and rewritten,
 * the extracted files under out/, the marker file the reload command touches, and the files
 * folder. The service is started once for the class and shared. Each test adds its own uniquely
 * named domain to the service root, so tests never see each other's certificates. Each test
 * instance also switches to a fresh temporary working directory, so the relative paths start
 * empty.
 */
using CertDeployTool.Libraries.HttpHandler;
using CertDeployTool.Models.Certificate;
using CertDeployTool.Tasks;
using Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Testing;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace CertDeployTool.Tests
{
    /// <summary>
    /// Class fixture that xUnit creates once for CertificateTaskTests and disposes after its tests.
    /// </summary>
    public class CertSvcProcess : IDisposable
    {
        public const string Url = "http://127.0.0.1:5181";

        /// <summary>
        /// The stub joins this with its content root, but Path.Combine returns an absolute second
        /// path unchanged, so this folder is served as is.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory().FullName;

        private readonly Process process;

        public CertSvcProcess()
        {
            // The stub accepts only user/secret, so Run with "secret" succeeds and Run with
            // "wrong" gets 401.
            process = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "CertSvc.dll"), "--Urls=" + Url, "--Root=" + Root, "--UserName=user", "--Password=secret" });
            using var client = new HttpClient();
            // Any HTTP response, even the stub's 401, means the service is up. After 100 failures
            // about 100 ms apart (roughly 10 s), the filter is false and the error escapes the
            // constructor.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    client.GetAsync(Url).Wait();
                    return;
                }
                catch when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    public class CertificateTaskTests : IClassFixture<CertSvcProcess>
    {
        private readonly CertSvcProcess certSvc;

        private readonly FakeLogger<CertificateTask> logger = new FakeLogger<CertificateTask>();

        public CertificateTaskTests(CertSvcProcess certSvc)
        {
            this.certSvc = certSvc;
            // xUnit builds a new instance per test, so each test gets its own current directory
            // for certificates.json, out/, files and the reload markers.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        }

        [Fact]
        public void DeploysTheFormatsFilesRunsTheReloadCommandAndWritesTheEndTimeBack()
        {
            var domain = AddDomain();

            // A null stored date means there is nothing to compare against, so the task is
            // expected to deploy.
            var result = Run("secret", Entry(domain.Name, null)).Single();

            // DateTimeOffset equality compares UTC instants, so the stub's UTC value equals
            // AddDomain's local-offset one.
            Assert.Equal(domain.EndTime, result.EndTime);
            Assert.True(File.Exists("out/" + domain.Name + "/" + domain.Name + ".crt"));
            Assert.True(File.Exists("out/" + domain.Name + "/" + domain.Name + ".key"));
            Assert.True(File.Exists(domain.Name + ".reloaded"));
            // GetFileSystemEntries throws if the folder is missing, so the task must leave files/
            // existing but empty.
            Assert.Empty(Directory.GetFileSystemEntries("files"));
        }

        [Fact]
        public void AnUnchangedDateMovesNothing()
        {
            var domain = AddDomain();

            Run("secret", Entry(domain.Name, domain.EndTime));

            // GetFiles throws for a missing folder, so this also requires out/<domain>/ to exist
            // with nothing copied into it.
            Assert.Empty(Directory.GetFiles("out/" + domain.Name));
            Assert.False(File.Exists(domain.Name + ".reloaded"));
        }

        [Fact]
        public void AnErrMsgIsLoggedForItsDomainAndTheNextDomainIsStillDeployed()
        {
            var domain = AddDomain();

            // No folder exists for missing.example under the stub root, so the stub answers with
            // an errMsg object.
            var result = Run("secret", Entry("missing.example", null), Entry(domain.Name, null));

            Assert.Contains(logger.Collector.GetSnapshot(), record => record.Level == LogLevel.Error && record.Exception == null && record.Message.StartsWith("missing.example"));
            // Results keep the input order, so index 0 is the failed domain and index 1 the
            // deployed one.
            Assert.Null(result[0].EndTime);
            Assert.Equal(domain.EndTime, result[1].EndTime);
        }

        [Fact]
        public void A401StopsTheLoopBeforeTheNextDomain()
        {
            var domain = AddDomain();

            // The 401 makes CertSvcHandler throw, and the task tells it apart by that exception.
            Run("wrong", Entry(domain.Name, null), Entry("next.example", null));

            Assert.Contains(logger.Collector.GetSnapshot(), record => record.Message == "用户名密码配置错误");
            Assert.False(Directory.Exists("out/next.example"));
        }

        [Fact]
        public void AnArchiveWithoutTheFormatsFilesLeavesTheEndTimeNull()
        {
            var domain = AddDomain();
            var entry = Entry(domain.Name, null);
            // The stub still reports a date, since it finds the .crt in any format folder. The
            // null therefore has to come from the task finding no iis files in the archive.
            entry.Format = "iis";

            Assert.Null(Run("secret", entry).Single().EndTime);
        }

        /// <summary>
        /// Builds the layout the stub serves: Root/&lt;name&gt;/nginx/&lt;name&gt;.crt and
        /// &lt;name&gt;.key. The name is 32 hex digits from a new GUID plus ".example". It returns
        /// NotAfter, 90 days ahead, with the local offset.
        /// </summary>
        private (string Name, DateTimeOffset EndTime) AddDomain()
        {
            var name = Guid.NewGuid().ToString("N") + ".example";
            var directory = Directory.CreateDirectory(Path.Combine(certSvc.Root, name, "nginx")).FullName;
            using var key = ECDsa.Create();
            using var certificate = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(90));
            File.WriteAllText(Path.Combine(directory, name + ".crt"), certificate.ExportCertificatePem());
            File.WriteAllText(Path.Combine(directory, name + ".key"), key.ExportECPrivateKeyPem());
            return (name, new DateTimeOffset(certificate.NotAfter));
        }

        private static DtoCertificate Entry(string domain, DateTimeOffset? endTime)
        {
            // The reload command touches "<domain>.reloaded" in the working directory, which is
            // the marker the tests check.
            return new DtoCertificate { Domain = domain, EndTime = endTime, Path = "out/" + domain + "/", Format = "nginx", ReloadCommand = "touch " + domain + ".reloaded" };
        }

        private List<DtoCertificate> Run(string password, params DtoCertificate[] certificates)
        {
            File.WriteAllText("certificates.json", JsonHelper.ObjectToJson(certificates));
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["CertSvc:Url"] = CertSvcProcess.Url,
                ["CertSvc:UserName"] = "user",
                ["CertSvc:Password"] = password
            }).Build();
            // The handler is registered transient because the factory needs a new
            // DelegatingHandler instance for each pipeline it builds.
            var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddTransient<CertSvcHandler>();
            // Requests through the client named "CertSvc" get the Basic header and are redirected
            // to CertSvcProcess.Url.
            services.AddHttpClient("CertSvc").AddHttpMessageHandler<CertSvcHandler>();

            new CertificateTask(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), logger).Run();
            return JsonHelper.JsonToObject<List<DtoCertificate>>(File.ReadAllText("certificates.json"));
        }
    }
}
