/*
 * One entry of certificates.json, holding a domain's last deployed expiry, target folder, archive
 * subfolder and reload command.
 */
using System;

namespace CertDeployTool.Models.Certificate
{
    public class DtoCertificate
    {
        public string Domain { get; set; }

        public DateTimeOffset? EndTime { get; set; }

        public string Path { get; set; }

        public string Format { get; set; }

        public string ReloadCommand { get; set; }
    }
}
