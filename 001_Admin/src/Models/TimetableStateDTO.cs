/*
 * Request body for the timetable PUT. Its field names match the JSON keys TimetableState.SetState
 * reads, and only data is forwarded.
 */
using System.Collections.Generic;

namespace Admin.Models
{
    public class TimetableStateDTO
    {
        public List<TimetableItem> data;
    }
    
    public class TimetableItem
    {
        public string Id;
        public List<RoomSubjects> Subject;
    }
    
    public class RoomSubjects
    {
        public string Start;
        public string Name;
        public string Name_Eng;
    }
}
