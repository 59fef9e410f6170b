/*
 * Request body for the time PUT; a null timeString is skipped.
 */
namespace Admin.Models
{
    public class TimeStateDTO
    {
        public int timeScale;
        public string timeString;
    }
}
