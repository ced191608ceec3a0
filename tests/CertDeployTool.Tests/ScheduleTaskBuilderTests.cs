/*
 * Checks that ScheduleTaskBuilder first calls an attributed method at the cron's first occurrence
 * after scheduling, not earlier. The cron fires every third second, so the wait stays well inside
 * the 5-second timeout.
 */
using CertDeployTool.Libraries.ScheduleTask;
using Xunit;

namespace CertDeployTool.Tests
{
    public class ScheduleTaskBuilderTests
    {
        public class Target
        {
            public readonly TaskCompletionSource<DateTimeOffset> Called = new TaskCompletionSource<DateTimeOffset>();

            [ScheduleTask(Cron = "*/3 * * * * ?")]
            public void Tick()
            {
                // Ticks keep firing every 3 s, but TrySetResult keeps only the first time and
                // ignores the rest without throwing.
                Called.TrySetResult(DateTimeOffset.Now);
            }
        }

        [Fact]
        public async Task CallsTheMethodAtItsCronsNextOccurrenceAndNotBefore()
        {
            var target = new Target();
            var start = DateTimeOffset.Now;
            ScheduleTaskBuilder.Builder(target);

            var called = await target.Called.Task.WaitAsync(TimeSpan.FromSeconds(5));

            // GetNextOccurrence excludes its start time, so the expected time is the next whole
            // second or later. For example, a start of 10:00:07.4 truncates to 07 and adds 1 to
            // give 08, then the loop steps to 09. A start of exactly 09.0 gives 12.
            var next = start.AddTicks(-(start.Ticks % TimeSpan.TicksPerSecond)).AddSeconds(1);
            while (next.Second % 3 != 0)
            {
                next = next.AddSeconds(1);
            }

            // The upper bound allows up to one second of delay after the occurrence.
            Assert.InRange(called, next, next.AddSeconds(1));
        }
    }
}
