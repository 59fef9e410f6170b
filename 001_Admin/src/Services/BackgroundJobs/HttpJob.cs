using System.Net.Http;
using System.Threading.Tasks;
using Quartz;

namespace Admin.Services.BackgroundJobs
{
    /// <summary>
    /// Base for jobs that make HTTP calls.
    /// </summary>
    public abstract class HttpJob : IJob
    {
        // Shared across all instances, must be static
        protected static readonly HttpClient Client = new HttpClient();
        public abstract Task Execute(IJobExecutionContext context);
    }
}
