namespace WelteLio.Scheduler.Config
{
    /// <summary>
    /// Contract for configurations that produce a ready-to-use schedule instance.
    /// </summary>
    public interface ILorrafenScheduleConfiguration
    {
        /// <summary>
        /// Create ILorrafenSchedule instance
        /// </summary>
        /// <returns>ILorrafenSchedule instance</returns>
        ILorrafenSchedule CreateSchedule();
    }
}
