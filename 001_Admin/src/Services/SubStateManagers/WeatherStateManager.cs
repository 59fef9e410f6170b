/*
 * Weather manager that starts on the automatic variant and schedules a Quartz job to poll the
 * weather. Each reply is fed into the automatic variant, and clients are notified only while that
 * variant is current.
 */
using System.Threading.Tasks;
using Admin.Services.BackgroundJobs;
using Quartz;


namespace Admin.Services.SubStateManagers
{
    public class WeatherStateManager : SubStateManager<WeatherState>
    {
        /// <summary>
        /// Seconds between polls.
        /// </summary>
        private const int PollingFrequency = 10;
        private IScheduler _scheduler;

        public WeatherStateManager(IVisualizationCommunicator communicator, IScheduler scheduler) : base()
        {
            _scheduler = scheduler;
            _communicator = communicator;
            _automaticState = new WeatherState(isAutomaticState: true);
            _manualState = new WeatherState(isAutomaticState: false);
            _currentState = _automaticState;
            
            // set up the poller for the weather data
            Initialize().GetAwaiter().GetResult();
        }

        private async Task Initialize()
        {
            // This is removed from DI on purpose
            var job = JobBuilder.Create<GetWeatherJob>()
                .WithIdentity("weatherJob", "weather")
                .Build();
            // GetWeatherJob reads the entry under this key and casts it back to
            // WeatherStateManager.
            job.JobDataMap["weatherState"] = this;

            // The trigger fires at once and then every 10 seconds indefinitely. The job and
            // trigger names are fixed, so Quartz rejects a second manager scheduling on the same
            // scheduler.
            var trigger = TriggerBuilder.Create()
            .WithIdentity("weatherTrigger", "weather")
            .StartNow()
            .WithSimpleSchedule(x => x
                .WithIntervalInSeconds(PollingFrequency)
                .RepeatForever())
                .Build();

            await _scheduler.ScheduleJob(job, trigger);
        }

        /// <summary>
        /// The automatic variant is always updated, even while the manual variant is active, but
        /// clients are notified only when the automatic variant is current.
        /// </summary>
        public void ProcessResult(string result)
        {
            _automaticState.ProcessResult(result);
            if (_currentState.IsAutomatic) 
            {
                NotifyClients();
            }
        }
    }
}
