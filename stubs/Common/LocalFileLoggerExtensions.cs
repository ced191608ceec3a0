// Stands in for the outside Logger.LocalFile library; the writing is Serilog's.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;

namespace Logger.LocalFile
{
    public class LocalFileLoggerOptions
    {
    }

    public static class LocalFileLoggerExtensions
    {
        /// <summary>
        /// Writes each entry to a file under Logs/ beside the program.
        /// </summary>
        public static ILoggingBuilder AddLocalFileLogger(this ILoggingBuilder builder, Action<LocalFileLoggerOptions> configure)
        {
            configure(new LocalFileLoggerOptions());
            builder.AddFile(Path.Combine(AppContext.BaseDirectory, "Logs", "log-{Date}.txt"));
            // AddFile lets every level through to its own provider; without that rule the host's
            // filters apply to the file as well.
            builder.Services.Configure<LoggerFilterOptions>(options =>
            {
                foreach (var rule in options.Rules.Where(rule => rule.ProviderName == typeof(SerilogLoggerProvider).FullName).ToList())
                {
                    options.Rules.Remove(rule);
                }
            });
            return builder;
        }
    }
}
