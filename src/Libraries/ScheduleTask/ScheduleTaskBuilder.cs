/*
 * Starts one background loop for each public method of the target that carries
 * ScheduleTaskAttribute. Each loop invokes its method with no arguments at every occurrence of the
 * attribute's six-field cron, in local time. Builder returns once the loops are started. A cron
 * that fails to parse throws from Builder, after the methods already reached have been scheduled.
 */
using Cronos;
using System.Reflection;

namespace CertDeployTool.Libraries.ScheduleTask
{
    public static class ScheduleTaskBuilder
    {
        public static void Builder(object target)
        {
            foreach (var method in target.GetType().GetMethods())
            {
                var attribute = method.GetCustomAttribute<ScheduleTaskAttribute>();
                if (attribute == null)
                {
                    continue;
                }

                // IncludeSeconds makes Cronos require the seconds field, so a five-field
                // expression throws here.
                var cron = CronExpression.Parse(attribute.Cron, CronFormat.IncludeSeconds);
                Task.Run(async () =>
                {
                    // Null means the cron has no later occurrence, and the loop then ends.
                    var next = cron.GetNextOccurrence(DateTimeOffset.Now, TimeZoneInfo.Local);
                    while (next != null)
                    {
                        // A timer may wake a little early, so the wait goes on until the
                        // occurrence is reached.
                        TimeSpan delay;
                        while ((delay = next.Value - DateTimeOffset.Now) > TimeSpan.Zero)
                        {
                            await Task.Delay(delay);
                        }

                        // The method must take no parameters. If it returns a task, that task is
                        // not awaited.
                        method.Invoke(target, null);
                        // The next occurrence is taken from the time after the call returns, so
                        // occurrences that pass during a long call are skipped.
                        next = cron.GetNextOccurrence(DateTimeOffset.Now, TimeZoneInfo.Local);
                    }
                });
            }
        }
    }
}
