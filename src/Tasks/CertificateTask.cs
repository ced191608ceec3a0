/*
 * Keeps the certificates listed in certificates.json up to date, once at startup and then on a
 * daily cron schedule. For each entry it asks the certificate service for the current expiry and
 * compares only its date with the stored one. When they differ, it downloads a zip into a fresh
 * folder under files/, moves the files from the entry's Format subfolder into the entry's Path,
 * runs the reload command for the current OS, and writes the new expiry back to the file. A
 * failure in one entry is logged and the next one is tried, unless it looks like an authentication
 * failure.
 */
using CertDeployTool.Libraries.ScheduleTask;
using CertDeployTool.Models.Certificate;
using Common;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CertDeployTool.Tasks
{
    public class CertificateTask : BackgroundService
    {
        private readonly HttpClient httpClient;

        private readonly ILogger logger;

        public CertificateTask(IHttpClientFactory httpClientFactory, ILogger<CertificateTask> logger)
        {
            // The named client carries CertSvcHandler, so every service call below goes through
            // that handler.
            httpClient = httpClientFactory.CreateClient("CertSvc");
            this.logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Runs once right away, so certificates are checked at startup without waiting for the
            // first scheduled time.
            Run();

            ScheduleTaskBuilder.Builder(this);
            // Keeps ExecuteAsync pending until the host stops; the scheduled runs then carry on
            // with the work.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }

        /// <summary>
        /// In six-field Quartz-style cron this reads as second 0, minute 0, hour 3 of every day.
        /// </summary>
        [ScheduleTask(Cron = "0 0 3 * * ?")]
        public void Run()
        {
            try
            {
                // A relative path, so it resolves against the current working directory that was
                // set at startup.
                var certificates = File.ReadAllText("certificates.json");
                var dtoCertificates = JsonHelper.JsonToObject<List<DtoCertificate>>(certificates);

                foreach (var dtoCertificate in dtoCertificates)
                {
                    try
                    {
                        if (!Directory.Exists(dtoCertificate.Path))
                        {
                            Directory.CreateDirectory(dtoCertificate.Path);
                        }

                        // The call blocks on .Result; an error body holding an errMsg key is
                        // logged and the entry is skipped.
                        var result = httpClient.GetAsync("https://api.certificates.example/Certificate/GetCertificateEndTime?domain=" + dtoCertificate.Domain).Result.Content.ReadAsStringAsync().Result;
                        if (result != null)
                        {
                            var errMsg = JsonHelper.GetValueByKey(result, "errMsg");
                            if (errMsg != null)
                            {
                                logger.LogError(dtoCertificate.Domain + errMsg);
                                continue;
                            }

                            // On success the body is a JSON string literal, so it is deserialized
                            // to a plain string before DateTimeOffset.Parse.
                            result = JsonHelper.JsonToObject<string>(result);
                            var newEndTime = DateTimeOffset.Parse(result);

                            // Only the calendar dates are compared, so a new expiry on the same
                            // day as the stored one, differing only in time, is treated as "no
                            // update needed".
                            if (dtoCertificate.EndTime == null || dtoCertificate.EndTime.Value.Date != newEndTime.Date)
                            {
                                var rootDirectory = Directory.GetCurrentDirectory().Replace("\\", "/");
                                var rootFiles = "/files/";

                                // A new GUID folder for each download keeps files from different
                                // domains or runs apart.
                                var guid = Guid.NewGuid();
                                var certificateDirectory = rootDirectory + rootFiles + guid.ToString() + "/";
                                var certificateFile = certificateDirectory + "certificate.zip";

                                try
                                {
                                    Directory.CreateDirectory(certificateDirectory);

                                    var url = "https://api.certificates.example/Certificate/GetCertificateFile?domain=" + dtoCertificate.Domain;
                                    using (var httpResponseMessage = httpClient.GetAsync(url).Result)
                                    {
                                        File.WriteAllBytes(certificateFile, httpResponseMessage.Content.ReadAsByteArrayAsync().Result);
                                    }
                                }
                                catch
                                {
                                    // A null path marks the download as failed, so the unzip step
                                    // below is skipped.
                                    certificateFile = null;
                                    logger.LogError(dtoCertificate.Domain + "证书下载失败");
                                    IOHelper.DeleteDirectory(certificateDirectory);
                                }

                                if (certificateFile != null)
                                {
                                    IOHelper.DecompressZip(certificateFile, certificateDirectory);

                                    // Directory.GetFiles throws if the archive has no folder named
                                    // after Format; the per-entry catch then logs it.
                                    var fileList = Directory.GetFiles(certificateDirectory + dtoCertificate.Format + "/").ToList();
                                    if (fileList.Count > 0)
                                    {
                                        foreach (var file in fileList)
                                        {
                                            // Swaps the extraction prefix for Path as plain text,
                                            // so Path needs a trailing separator: with Format
                                            // "nginx" and Path "/etc/ssl/", ".../nginx/a.pem"
                                            // becomes "/etc/ssl/a.pem".
                                            var certFile = file.Replace(certificateDirectory + dtoCertificate.Format + "/", dtoCertificate.Path);
                                            File.Move(file, certFile, true);
                                        }

                                        // The temporary folder is removed after a deploy or a failed
                                        // download; when no files are found it stays on disk.
                                        IOHelper.DeleteDirectory(certificateDirectory);

                                        if (!string.IsNullOrEmpty(dtoCertificate.ReloadCommand))
                                        {
                                            // Only Windows and Unix run the command; on any other
                                            // platform the files are deployed without a reload.
                                            switch (Environment.OSVersion.Platform)
                                            {
                                                case PlatformID.Win32NT:
                                                    SystemHelper.WindowsShell(dtoCertificate.ReloadCommand);
                                                    break;
                                                case PlatformID.Unix:
                                                    SystemHelper.LinuxShell(dtoCertificate.ReloadCommand);
                                                    break;
                                            }
                                        }

                                        logger.LogInformation(dtoCertificate.Domain + "证书更新成功");
                                        // The whole list is saved after each successful deploy, so
                                        // entries already updated keep their new expiry even if a
                                        // later entry fails.
                                        dtoCertificate.EndTime = newEndTime;
                                        certificates = JsonHelper.ObjectToJson(dtoCertificates);
                                        File.WriteAllText("certificates.json", certificates);
                                    }
                                    else
                                    {
                                        logger.LogError(dtoCertificate.Domain + "解压动作失败，未找到有效的证书文件");
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                logger.LogInformation(dtoCertificate.Domain + "无需要更新");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A 401 from the HTTP stack points at the credentials shared by all
                        // entries, so the loop stops instead of failing once for each remaining
                        // domain.
                        if (ex.InnerException?.Source == "System.Net.Http" && ex.Message.Contains("401"))
                        {
                            logger.LogError(ex, "用户名密码配置错误");
                            break;
                        }

                        logger.LogError(ex, dtoCertificate.Domain + "异常");
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures that affect the whole run, such as a missing or unreadable
                // certificates.json.
                logger.LogError(ex, "CertificateTask.Run");
            }
        }
    }
}
