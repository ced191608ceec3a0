namespace CertDeployTool.Libraries.ScheduleTask
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleTaskAttribute : Attribute
    {
        /// <summary>
        /// Six fields, seconds first, such as "0 0 3 * * ?".
        /// </summary>
        public string Cron { get; set; }
    }
}
