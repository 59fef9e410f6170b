/*
 * Request body for the weather PUT; every value is a string, so unset ones stay null.
 */
namespace Admin.Models
{
    // This is just for convenience
    public class WeatherStateDTO
    {
        public string temperature { get; set; }
        public string weatherID { get; set; }
        public string weatherImg { get; set; }
        public string clouds { get; set; }
    }
}
