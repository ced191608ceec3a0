/*
 * Adds HTTP Basic credentials from the CertSvc configuration section to every outgoing request
 * and, when CertSvc:Url is set, sends the request to that URL's scheme, host and port instead. It
 * throws for any status outside 2xx, so callers see failures as exceptions. Settings are read
 * again on each send.
 */
using Microsoft.Extensions.Configuration;
using System.Net.Http.Headers;
using System.Text;

namespace CertDeployTool.Libraries.HttpHandler
{
    public class CertSvcHandler : DelegatingHandler
    {
        private readonly IConfiguration configuration;

        public CertSvcHandler(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A missing setting reads as null and concatenates as empty, so only a password "p"
            // gives ":p".
            var credentials = configuration["CertSvc:UserName"] + ":" + configuration["CertSvc:Password"];
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));

            var url = configuration["CertSvc:Url"];
            if (!string.IsNullOrEmpty(url))
            {
                var target = new Uri(url);
                request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
            }

            var response = await base.SendAsync(request, cancellationToken);
            // CertificateTask tells a 401 apart by the exception this throws.
            response.EnsureSuccessStatusCode();
            return response;
        }
    }
}
