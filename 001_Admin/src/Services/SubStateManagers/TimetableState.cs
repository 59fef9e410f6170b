/*
 * Keeps a timetable of rooms, each with a list of (start, name, English name) slots, and
 * serializes it as JSON for the admin API and for clients. The automatic variant fills itself at
 * construction by drawing random subjects for every room and start time. The manual variant waits
 * for SetState or RandomizeTimetable. GetState emits a flat room array that SetState can read
 * back, while GetClientState nests the same rooms under Monday.Rooms.
 */
using System;
using System.Collections.Generic;
using Admin.Services.SubStateManagers;
using Newtonsoft.Json.Linq;
using Tuple = System.Tuple;

namespace Admin.Services.SubStateManagers
{
    public class TimetableState : ISubState
    {
        public bool IsAutomatic { get; }

        /// <summary>
        /// Initialize and SetState replace this list as a whole and never edit it in place. It
        /// stays null for a manual variant until one of them runs.
        /// </summary>
        private List<RoomSubjects> _roomSubjects;

        public TimetableState(bool isAutomaticState)
        {
            IsAutomatic = isAutomaticState;
            // Only the automatic variant gets generated data at construction, and the result is
            // also printed to stderr.
            if (IsAutomatic)
            {
                Initialize();
                Console.Error.WriteLine(GetState().ToString());
            }
        }

        private void Initialize()
        {
            // Each room number becomes the Id string of one timetable entry.
            var rooms = new List<int>
            {
                1004, 1005, 1006, 1007, 1008, 1017, 1018, 1019, 1020, 1021, 1022, 1024, 1025, 1026, 1037,
                2003, 2004, 2005, 2006, 2017, 2020, 2021, 2029, 2030, 2034, 2035, 2039, 2040, 2045, 2046, 2047, 2048,
                2049
            };
            // Five start slots per room, stored as text exactly as written here.
            var times = new List<string> {"08:15 UTC+2", "10:15 UTC+2", "12:15 UTC+2", "14:15 UTC+2", "16:15 UTC+2"};
            // names and engNames are parallel: one random index picks both, so the two lists must
            // keep the same length and order.
            var names = new List<string>
            {
                "Erialane inglise keel informaatika üliõpilastele", "Programmeerimine", "Kõrgem matemaatika I", "Sissejuhatus informaatikasse",
                "Matemaatiline maailmapilt", "Arvuti arhitektuur ja riistvara I", "Objektorienteeritud programmeerimine", "Veebilehtede loomine", "Kõrgem matemaatika II",
                "Andmebaasid", "Graafid ja matemaatiline loogika", "Operatsioonisüsteemid", "Algoritmid ja andmestruktuurid", "Tarkvaratehnika", 
                "Sissejuhatus majandusteooriasse", "Arvutimängude loomine ja disain", "Tarkvara testimine", "Andmeturve", "Infotehnoloogia sotsiaalsed aspektid", 
                "Veebirakenduste loomine", "Automaadid, keeled ja translaatorid", "Kasutajaliideste kavandamine", "Tõenäosusteooria ja matemaatiline statistika", "Tarkvaraprojekt",
                "Programmeerimiskeeled", "Tehisintellekt", "Arvutigraafika"
            };
            var engNames = new List<string>
            {
                "English for Students of Computer Science", "Computer Programming", "Calculus I", "Introduction to Informatics",
                "Transition to Advanced Mathematics", "Computer Architecture and Hardware I", "Object-oriented Programming", "Creating WWW Pages", "Calculus II",
                "Databases", "Graphs and Mathematical Logic", "Operating Systems", "Algorithms and Data Structures", "Software Engineering",
                "Introduction to Economics", "Computer Game Development and Design", "Software Testing", "Computer Security", "Social Aspects of Information Technology",
                "Web Application Development", "Automata, Languages and Compilers", "User Interface Design", "Probability and Mathematical Statistics", "Software Project",
                "Programming Languages", "Artificial Intelligence", "Computer Graphics"
            };
            // Each room gets one draw per slot and subjects may repeat, so every room and slot
            // pair is filled: 33 rooms times 5 slots gives 165 entries.
            Random rand = new Random();
            _roomSubjects = new List<RoomSubjects>();
            foreach (var room in rooms)
            {
                var timetableItems = new List<Tuple<string, string, string>>();
                foreach (var time in times)
                {
                    // Next(names.Count) returns 0 to names.Count - 1, which is a valid engNames
                    // index only while both lists are the same length.
                    var subjectIndex = rand.Next(names.Count);
                    timetableItems.Add(new Tuple<string, string, string>(time, names[subjectIndex], engNames[subjectIndex]));
                }
                _roomSubjects.Add(new RoomSubjects(room.ToString(), timetableItems));
            }
        }

        /// <summary>
        /// Draws a new random timetable and discards the previous rooms.
        /// </summary>
        public void RandomizeTimetable()
        {
            Initialize();
        }

        /// <summary>
        /// Output shape: {type: "timetable", manual, state: [{Id, Subject: [{Start, Name,
        /// Name_Eng}]}]}.
        /// </summary>
        public JObject GetState()
        {
            var roomArray = new JArray();
            foreach (var roomSubject in _roomSubjects)
            {
                roomArray.Add(roomSubject.GetAsJson());
            }
            return JObject.FromObject(new
            {
                type = "timetable",
                manual = !IsAutomatic,
                state = roomArray
            });
        }

        /// <summary>
        /// Same rooms as GetState, but nested under Monday.Rooms, the only day clients apply.
        /// </summary>
        public JObject GetClientState()
        {
            var roomArray = new JArray();
            foreach (var roomSubject in _roomSubjects)
            {
                roomArray.Add(roomSubject.GetAsJson());
            }
            JObject days = JObject.FromObject(new
            {
                Monday = new { Rooms = roomArray }
            });

            return JObject.FromObject(new
            {
                type = "timetable",
                manual = !IsAutomatic,
                state = days
            });
        }

        /// <summary>
        /// Reads the same shape GetState writes, so GetState output can be fed back in. state must
        /// be an array and each room needs a Subject array for the casts. The old list is dropped,
        /// not merged.
        /// </summary>
        public void SetState(JObject state)
        {
            _roomSubjects = new List<RoomSubjects>();
            foreach (var roomSubject in (JArray) state["state"])
            {
                var timetableItems = new List<Tuple<string, string, string>>();
                foreach (var timetableItem in (JArray) roomSubject["Subject"])
                {
                    timetableItems.Add(new Tuple<string,string, string>((string) timetableItem["Start"], (string) timetableItem["Name"], (string) timetableItem["Name_Eng"]));
                }
                _roomSubjects.Add(new RoomSubjects((string)roomSubject["Id"], timetableItems));
            }
        }
        
        /// <summary>
        /// Holds one room and is separate from the Admin.Models DTO of the same name. Its tuples
        /// hold the start, the name and the English name in that order.
        /// </summary>
        private class RoomSubjects
        {
            public string Name;
            public List<Tuple<string, string, string>> TimetableItems;

            public RoomSubjects(string name, List<Tuple<string, string, string>> timetableItems)
            {
                Name = name;
                TimetableItems = timetableItems;
            }
            
            public override string ToString()
            {
                return GetAsJson().ToString();
            }
            
            
            /// <summary>
            /// Turns the tuples back into named fields, e.g. ("08:15 UTC+2", "Tarkvaratehnika",
            /// "Software Engineering") becomes {Start, Name, Name_Eng}, and the room name becomes
            /// Id.
            /// </summary>
            public JObject GetAsJson()
            {
                var itemList = new JArray();
                foreach (var timetableItem in TimetableItems)
                {
                    itemList.Add(JObject.FromObject(new { Start = timetableItem.Item1, Name = timetableItem.Item2, Name_Eng = timetableItem.Item3}));
                }
                return JObject.FromObject(new { Id = Name, Subject = itemList });
            }
        }
    }
}
